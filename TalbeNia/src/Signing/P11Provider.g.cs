using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;

namespace TalbeNia.Signing
{
   public sealed class Pkcs11Token
   {
      public uint Slot;
      public string Label = "";
      public string Fabrikant = "";
      public string Model = "";
      public string Serienummer = "";
      public bool LoginVereist;
      public bool PinGeblokkeerd;
      public bool LaatstePoging;
      public bool WeinigPogingenOver;
      public bool EigenPinvenster;
      public uint MinPinLengte;
      public uint MaxPinLengte;

      public override string ToString()
      {
         return Label + ( Serienummer.Length > 0 ? " (" + Serienummer + ")" : "" );
      }
   }

   public sealed class Pkcs11Certificaat
   {
      public X509Certificate2 Certificaat;
      public string Label = "";
      public byte[] Id;
      public Pkcs11Token Token;

      public string Naam
      {
         get
         {
            if( Certificaat == null )
               return Label;
            string a = Certificaat.GetNameInfo( X509NameType.SimpleName, false );
            if( !String.IsNullOrEmpty( a ) )
               return a;
            return Certificaat.Subject;
         }
      }
   }

   public class Pkcs11Exception: Exception
   {
      public uint Code;

      public Pkcs11Exception( string a, uint b ): base( a + " (0x" + b.ToString( "X" ) + ")" )
      {
         Code = b;
      }

      public bool VerkeerdePin { get { return Code == 0xA0 || Code == 0xA1 || Code == 0xA2; } }
      public bool Geblokkeerd { get { return Code == 0xA4; } }
   }

   public sealed class Pkcs11Sessie: IDisposable
   {
      private IntPtr _lib;
      private P11.CK_FUNCTION_LIST _fn;
      private nuint _sessie;
      private bool _ingelogd;
      private bool _geinitialiseerd;
      public Pkcs11Token Token { get; private set; }

      public static string ZoekModule( string a = null )
      {
         if( !String.IsNullOrEmpty( a ) && System.IO.File.Exists( a ) )
            return a;
         string b = Instelling();
         if( !String.IsNullOrEmpty( b ) && System.IO.File.Exists( b ) )
            return b;

         if( !RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
            return ZoekModuleUnix();

         bool f = IntPtr.Size == 8;
         string o = Environment.GetFolderPath( Environment.SpecialFolder.System );
         string g = Environment.GetFolderPath( Environment.SpecialFolder.ProgramFilesX86 );
         string c = Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles );

         List<string> d = new List<string>();
         d.Add( System.IO.Path.Combine( g, @"Certum\proCertum CardManager\" + (f ? "cryptoCertum3PKCS64.dll" : "cryptoCertum3PKCS.dll") ) );
         d.Add( System.IO.Path.Combine( o, f ? "cryptoCertum3PKCS64.dll" : "cryptoCertum3PKCS.dll") );
         d.Add( System.IO.Path.Combine( o, "cryptoCertum3PKCS.dll") );
         d.Add( System.IO.Path.Combine( o, "eTPKCS11.dll") );
         d.Add( System.IO.Path.Combine( o, "aetpkss1.dll") );
         d.Add( System.IO.Path.Combine( o, "opensc-pkcs11.dll") );
         d.Add( System.IO.Path.Combine( c, @"OpenSC Project\OpenSC\pkcs11\opensc-pkcs11.dll") );
         foreach( string e in d )
            if( System.IO.File.Exists( e ) )
               return e;
         return null;
      }

      // Mac en Linux
      private static string ZoekModuleUnix()
      {
         bool mac = RuntimeInformation.IsOSPlatform( OSPlatform.OSX );
         List<string> kandidaten = new List<string>();
         if( mac )
         {
            kandidaten.Add( "/usr/local/lib/libSimplySignPKCS.dylib" );
            foreach( string a in Mappen( "/usr/local/lib/SimplySignPKCS" ) )
               kandidaten.Add( a );
            kandidaten.Add( "/usr/local/lib/libcryptoCertum3PKCS.dylib" );
            kandidaten.Add( "/Library/OpenSC/lib/opensc-pkcs11.so" );
            kandidaten.Add( "/usr/local/lib/opensc-pkcs11.so" );
            kandidaten.Add( "/usr/local/lib/libeTPkcs11.dylib" );
         }
         else
         {
            kandidaten.Add( "/usr/lib/opensc-pkcs11.so" );
            kandidaten.Add( "/usr/lib/x86_64-linux-gnu/opensc-pkcs11.so" );
            kandidaten.Add( "/usr/local/lib/opensc-pkcs11.so" );
            kandidaten.Add( "/usr/lib/softhsm/libsofthsm2.so" );
         }
         foreach( string b in kandidaten )
            if( System.IO.File.Exists( b ) )
               return b;
         return null;
      }

      // Bestanden in omgekeerde naamvolgorde, zodat de nieuwste versie eerst komt
      private static System.Collections.Generic.IEnumerable<string> Mappen( string a )
      {
         string[] b;
         try
         {
            if( !System.IO.Directory.Exists( a ) )
               return new string[0];
            b = System.IO.Directory.GetFiles( a, "*.dylib" );
         }
         catch( Exception )
         {
            return new string[0];
         }
         Array.Sort( b, StringComparer.OrdinalIgnoreCase );
         Array.Reverse( b );
         return b;
      }

      private static string Instelling()
      {
         if( !RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
         {
            // Op Mac/Linux komt de instelling uit een omgevingsvariabele
            string a = Environment.GetEnvironmentVariable( "EVRIZA_PKCS11" );
            if( !String.IsNullOrEmpty( a ) )
               return a;
            return "";
         }
         try
         {
            using( RegistryKey a = Registry.CurrentUser.OpenSubKey( @"Software\TalbeNia Creator (Settings)" ) )
            {
               if( a == null )
                  return "";
               foreach( string b in a.GetSubKeyNames() )
               {
                  using( RegistryKey c = a.OpenSubKey( b + @"\Signing" ) )
                  {
                     if( c == null )
                        continue;
                     string d = c.GetValue( "Pkcs11Module" ) as string;
                     if( !String.IsNullOrEmpty( d ) && System.IO.File.Exists( d ) )
                        return d;
                  }
               }
            }
         }
         catch( Exception )
         {
         }
         return "";
      }

      private Pkcs11Sessie( string a )
      {
         if( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
            throw new Pkcs11Exception( "PKCS#11 via de .NET 8-bouw is voor macOS en Linux; gebruik op Windows TalbeNia (.NET Framework)", 0 );
         if( String.IsNullOrEmpty( a ) || !System.IO.File.Exists( a ) )
            throw new Pkcs11Exception( "PKCS#11-module niet gevonden", 0 );
         _lib = P11.LoadLibrary( a );
         if( _lib == IntPtr.Zero )
            throw new Pkcs11Exception( "PKCS#11-module kan niet geladen worden: " + a, 0 );
         IntPtr b = P11.GetProcAddress( _lib, "C_GetFunctionList" );
         if( b == IntPtr.Zero )
            throw new Pkcs11Exception( "Module heeft geen C_GetFunctionList", 0 );
         IntPtr c;
         Controleer( P11.Fn<P11.D_GetFunctionList>( b )( out c ), "C_GetFunctionList" );
         _fn = (P11.CK_FUNCTION_LIST)Marshal.PtrToStructure( c, typeof( P11.CK_FUNCTION_LIST ) );
         nuint d = P11.Fn<P11.D_Initialize>( _fn.C_Initialize )( IntPtr.Zero );
         if( (int)d != 0 && (int)d != 0x191 ) // 401 = al geinitialiseerd
            throw new Pkcs11Exception( "C_Initialize", (uint)d );
         _geinitialiseerd = true;
      }

      private static void Controleer( nuint a, string b )
      {
         if( (int)a != 0 )
            throw new Pkcs11Exception( b, (uint)a );
      }

      public static List<Pkcs11Certificaat> Certificaten( string a = null )
      {
         List<Pkcs11Certificaat> b = new List<Pkcs11Certificaat>();
         string c = ZoekModule( a );
         if( c == null )
            return b;
         using( Pkcs11Sessie d = new Pkcs11Sessie( c ) )
         {
            foreach( nuint e in d.Slots() )
            {
               Pkcs11Token f = d.LeesToken( e );
               try
               {
                  d.OpenSessie( e );
                  foreach( Pkcs11Certificaat g in d.LeesCertificaten() )
                  {
                     g.Token = f;
                     b.Add( g );
                  }
               }
               catch( Pkcs11Exception )
               {
               }
               finally
               {
                  d.SluitSessie();
               }
            }
         }
         return b;
      }

      private List<nuint> Slots()
      {
         List<nuint> a = new List<nuint>();
         var fn = P11.Fn<P11.D_GetSlotList>( _fn.C_GetSlotList );
         nuint n = nuint.Zero;
         Controleer( fn( 1, null, ref n ), "C_GetSlotList" );
         if( (int)n == 0 )
            return a;
         nuint[] b = new nuint[(int)n];
         Controleer( fn( 1, b, ref n ), "C_GetSlotList" );
         for( int i = 0; i < (int)n; i++ )
            a.Add( b[i] );
         return a;
      }

      private Pkcs11Token LeesToken( nuint a )
      {
         P11.CK_TOKEN_INFO b = new P11.CK_TOKEN_INFO();
         b.label = new byte[32];
         b.manufacturerId = new byte[32];
         b.model = new byte[16];
         b.serialNumber = new byte[16];
         b.utcTime = new byte[16];

         Controleer( P11.Fn<P11.D_GetTokenInfo>( _fn.C_GetTokenInfo )( a, ref b ), "C_GetTokenInfo" );

         uint c = (uint)b.flags;
         return new Pkcs11Token
         {
            Slot = (uint)a,
            Label = P11.Tekst( b.label ),
            Fabrikant = P11.Tekst( b.manufacturerId ),
            Model = P11.Tekst( b.model ),
            Serienummer = P11.Tekst( b.serialNumber ),
            LoginVereist = ( c & 0x00000004 ) != 0,
            PinGeblokkeerd = ( c & 0x00040000 ) != 0,
            LaatstePoging = ( c & 0x00020000 ) != 0,
            WeinigPogingenOver = ( c & 0x00010000 ) != 0,
            EigenPinvenster = ( c & 0x00000100 ) != 0,
            MinPinLengte = (uint)b.minPinLen,
            MaxPinLengte = (uint)b.maxPinLen
         };
      }

      private void OpenSessie( nuint a )
      {
         const uint CKF_SERIAL_SESSION = 0x00000004;
         nuint b = nuint.Zero;
         Controleer( P11.Fn<P11.D_OpenSession>( _fn.C_OpenSession )( a, CKF_SERIAL_SESSION, IntPtr.Zero, IntPtr.Zero, ref b ), "C_OpenSession" );
         _sessie = b;
         Token = LeesToken( a );
      }

      private void SluitSessie()
      {
         if( _sessie == nuint.Zero )
            return;
         try
         {
            if( _ingelogd )
               P11.Fn<P11.D_Logout>( _fn.C_Logout )( _sessie );
            P11.Fn<P11.D_CloseSession>( _fn.C_CloseSession )( _sessie );
         }
         catch( Exception )
         {
         }
         _sessie = nuint.Zero;
         _ingelogd = false;
      }

      private List<Pkcs11Certificaat> LeesCertificaten()
      {
         List<Pkcs11Certificaat> a = new List<Pkcs11Certificaat>();
         const uint CKO_CERTIFICATE = 1;
         const uint CKA_VALUE = 0x00000011;
         const uint CKA_ID = 0x00000102;
         const uint CKA_LABEL = 0x00000003;
         foreach( nuint b in Zoek( CKO_CERTIFICATE ) )
         {
            byte[] c = Attribuut( b, CKA_VALUE );
            if( c == null || c.Length < 40 )
               continue;
            X509Certificate2 d;
            try
            {
               d = new X509Certificate2( c );
            }
            catch( Exception )
            {
               continue;
            }
            byte[] e = Attribuut( b, CKA_ID );
            byte[] f = Attribuut( b, CKA_LABEL );
            a.Add( new Pkcs11Certificaat
            {
               Certificaat = d,
               Id = e,
               Label = f == null ? "" : Encoding.UTF8.GetString( f ).TrimEnd( '\0' )
            } );
         }
         return a;
      }

      private List<nuint> Zoek( uint a )
      {
         const uint CKA_CLASS = 0;
         List<nuint> b = new List<nuint>();
         IntPtr c = Marshal.AllocHGlobal( P11.ULONG_GROOTTE );
         try
         {
            if( P11.ULONG_GROOTTE == 8 )
               Marshal.WriteInt64( c, (long)a );
            else
               Marshal.WriteInt32( c, (int)a );
            P11.CK_ATTRIBUTE[] d = new P11.CK_ATTRIBUTE[1];
            d[0] = new P11.CK_ATTRIBUTE { type = (nuint)CKA_CLASS, pValue = c, valueLen = (nuint)P11.ULONG_GROOTTE };

            Controleer( P11.Fn<P11.D_FindObjectsInit>( _fn.C_FindObjectsInit )( _sessie, d, (nuint)1 ), "C_FindObjectsInit" );
            try
            {
               const uint BATCH = 16;
               var fn = P11.Fn<P11.D_FindObjects>( _fn.C_FindObjects );
               while( true )
               {
                  nuint[] e = new nuint[BATCH];
                  nuint g = nuint.Zero;

                  Controleer( fn( _sessie, e, (nuint)BATCH, ref g ), "C_FindObjects" );
                  if( (int)g == 0 )
                     break;

                  for( int i = 0; i < (int)g; i++ )
                     b.Add( e[i] );

                  if( (int)g < BATCH )
                     break;
               }
            }
            finally
            {
               P11.Fn<P11.D_FindObjectsFinal>( _fn.C_FindObjectsFinal )( _sessie );
            }
         }
         finally
         {
            Marshal.FreeHGlobal( c );
         }
         return b;
      }

      // Lengte eerst opvragen met pValue = 0
      private byte[] Attribuut( nuint a, uint b )
      {
         nuint CK_NIET_BESCHIKBAAR = unchecked((nuint)(-1));
         var fn = P11.Fn<P11.D_GetAttributeValue>( _fn.C_GetAttributeValue );
         P11.CK_ATTRIBUTE[] c = new P11.CK_ATTRIBUTE[1];
         c[0] = new P11.CK_ATTRIBUTE { type = (nuint)b, pValue = IntPtr.Zero, valueLen = nuint.Zero };
         if( (int)fn( _sessie, a, c, (nuint)1 ) != 0 )
            return null;
         nuint d = c[0].valueLen;
         if( (int)d == 0 || (int)d == (int)CK_NIET_BESCHIKBAAR )
            return null;
         IntPtr e = Marshal.AllocHGlobal( (int)d );
         try
         {
            c[0].pValue = e;
            c[0].valueLen = d;
            if( (int)fn( _sessie, a, c, (nuint)1 ) != 0 )
               return null;
            byte[] f = new byte[(int)c[0].valueLen];
            Marshal.Copy( e, f, 0, f.Length );
            return f;
         }
         finally
         {
            Marshal.FreeHGlobal( e );
         }
      }

      // Opent een sessie op de kaart van het gekozen certificaat
      public static Pkcs11Sessie Open( Pkcs11Certificaat a, string b = null )
      {
         if( a == null || a.Token == null )
            throw new Pkcs11Exception( "Geen certificaat gekozen", 0 );
         Pkcs11Sessie c = new Pkcs11Sessie( ZoekModule( b ) );
         c.OpenSessie( a.Token.Slot );
         return c;
      }

      public void Login( byte[] a )
      {
         const uint CKU_USER = 1;
         const uint CKR_USER_ALREADY_LOGGED_IN = 0x100;
         if( a == null )
            throw new Pkcs11Exception( "Geen pincode", 0 );
         try
         {
            nuint b = P11.Fn<P11.D_Login>( _fn.C_Login )( _sessie, CKU_USER, a, (nuint)a.Length );
            if( (int)b == (int)CKR_USER_ALREADY_LOGGED_IN )
               b = nuint.Zero;
            Controleer( b, "C_Login" );
            _ingelogd = true;
         }
         finally
         {
            Array.Clear( a, 0, a.Length );
         }
      }

      public bool Ingelogd { get { return _ingelogd; } }

      // ondertekent de digestinfo met CKM_RSA_PKCS
      public byte[] Teken( byte[] a, byte[] b )
      {
         const uint CKM_RSA_PKCS = 1;
         nuint c = ZoekSleutel( b );

         P11.CK_MECHANISM d = new P11.CK_MECHANISM();
         d.mechanism = (nuint)CKM_RSA_PKCS;
         d.pParameter = IntPtr.Zero;
         d.parameterLen = nuint.Zero;
         Controleer( P11.Fn<P11.D_SignInit>( _fn.C_SignInit )( _sessie, ref d, c ), "C_SignInit" );

         var fn = P11.Fn<P11.D_Sign>( _fn.C_Sign );
         nuint n = nuint.Zero;
         Controleer( fn( _sessie, a, (nuint)a.Length, null, ref n ), "C_Sign (lengte)" );
         byte[] e = new byte[(int)n];
         Controleer( fn( _sessie, a, (nuint)a.Length, e, ref n ), "C_Sign" );
         if( (int)n != e.Length )
            Array.Resize( ref e, (int)n );
         return e;
      }

      private nuint ZoekSleutel( byte[] b )
      {
         const uint CKO_PRIVATE_KEY = 3;
         const uint CKA_ID = 0x00000102;
         List<nuint> objecten = Zoek( CKO_PRIVATE_KEY );
         if( objecten.Count == 0 )
            throw new Pkcs11Exception( "Geen privésleutel op de kaart gevonden", 0 );
         if( b == null || b.Length == 0 )
            return objecten[0];
         foreach( nuint d in objecten )
         {
            byte[] e = Attribuut( d, CKA_ID );
            if( e != null && e.Length == b.Length )
            {
               bool f = true;
               for( int i = 0; i < e.Length; i++ )
               {
                  if( e[i] != b[i] )
                  {
                     f = false;
                     break;
                  }
               }
               if( f )
                  return d;
            }
         }
         return objecten[0];
      }

      public void Dispose()
      {
         SluitSessie();
         if( _geinitialiseerd )
         {
            try
            {
               P11.Fn<P11.D_Finalize>( _fn.C_Finalize )( IntPtr.Zero );
            }
            catch( Exception )
            {
            }
            _geinitialiseerd = false;
         }
         if( _lib != IntPtr.Zero )
         {
            P11.FreeLibrary( _lib );
            _lib = IntPtr.Zero;
         }
      }
   }
}
