using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TalbeNia.Signing
{
   internal static class P11
   {
      public static readonly int ULONG_GROOTTE = Marshal.SizeOf(typeof(nuint));

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate nuint D_CloseSession( nuint p0 );

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate nuint D_Finalize( IntPtr p0 );

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate nuint D_FindObjects( nuint p0, [In, Out] nuint[] p1, nuint p2, ref nuint p3 );

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate nuint D_FindObjectsFinal( nuint p0 );

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate nuint D_FindObjectsInit( nuint p0, [In] CK_ATTRIBUTE[] p1, nuint p2 );

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate nuint D_GetAttributeValue( nuint p0, nuint p1, [In, Out] CK_ATTRIBUTE[] p2, nuint p3 );

      [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
      public delegate nuint D_GetFunctionList( out IntPtr p0 );

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate nuint D_GetSlotList( byte p0, [In, Out] nuint[] p1, ref nuint p2 );

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate nuint D_GetTokenInfo( nuint p0, ref CK_TOKEN_INFO p1 );

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate nuint D_Initialize( IntPtr p0 );

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate nuint D_Login( nuint p0, nuint p1, byte[] p2, nuint p3 );

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate nuint D_Logout( nuint p0 );

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate nuint D_OpenSession( nuint p0, nuint p1, IntPtr p2, IntPtr p3, ref nuint p4 );

      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      public delegate nuint D_Sign( nuint p0, byte[] p1, nuint p2, byte[] p3, ref nuint p4 );

      [UnmanagedFunctionPointer( CallingConvention.Cdecl )]
      public delegate nuint D_SignInit( nuint p0, ref CK_MECHANISM p1, nuint p2 );

      public static IntPtr LoadLibrary( string a )
      {
         IntPtr b;
         return NativeLibrary.TryLoad( a, out b ) ? b : IntPtr.Zero;
      }

      public static bool FreeLibrary( IntPtr a )
      {
         if( a == IntPtr.Zero )
            return false;
         NativeLibrary.Free( a );
         return true;
      }

      public static IntPtr GetProcAddress( IntPtr a, string b )
      {
         IntPtr e;
         return NativeLibrary.TryGetExport( a, b, out e ) ? e : IntPtr.Zero;
      }

      public static T Fn<T>( IntPtr a ) where T : class
      {
         if( a == IntPtr.Zero )
            return null;
         return Marshal.GetDelegateForFunctionPointer( a, typeof( T ) ) as T;
      }

      public struct CK_FUNCTION_LIST
      {
         public CK_VERSION version;
         public IntPtr C_Initialize;
         public IntPtr C_Finalize;
         public IntPtr C_GetInfo;
         public IntPtr C_GetFunctionList;
         public IntPtr C_GetSlotList;
         public IntPtr C_GetSlotInfo;
         public IntPtr C_GetTokenInfo;
         public IntPtr C_GetMechanismList;
         public IntPtr C_GetMechanismInfo;
         public IntPtr C_InitToken;
         public IntPtr C_InitPIN;
         public IntPtr C_SetPIN;
         public IntPtr C_OpenSession;
         public IntPtr C_CloseSession;
         public IntPtr C_CloseAllSessions;
         public IntPtr C_GetSessionInfo;
         public IntPtr C_GetOperationState;
         public IntPtr C_SetOperationState;
         public IntPtr C_Login;
         public IntPtr C_Logout;
         public IntPtr C_CreateObject;
         public IntPtr C_CopyObject;
         public IntPtr C_DestroyObject;
         public IntPtr C_GetObjectSize;
         public IntPtr C_GetAttributeValue;
         public IntPtr C_SetAttributeValue;
         public IntPtr C_FindObjectsInit;
         public IntPtr C_FindObjects;
         public IntPtr C_FindObjectsFinal;
         public IntPtr C_EncryptInit;
         public IntPtr C_Encrypt;
         public IntPtr C_EncryptUpdate;
         public IntPtr C_EncryptFinal;
         public IntPtr C_DecryptInit;
         public IntPtr C_Decrypt;
         public IntPtr C_DecryptUpdate;
         public IntPtr C_DecryptFinal;
         public IntPtr C_DigestInit;
         public IntPtr C_Digest;
         public IntPtr C_DigestUpdate;
         public IntPtr C_DigestKey;
         public IntPtr C_DigestFinal;
         public IntPtr C_SignInit;
         public IntPtr C_Sign;
      }

      public struct CK_ATTRIBUTE
      {
         public nuint type;
         public IntPtr pValue;
         public nuint valueLen;
      }

      public struct CK_MECHANISM
      {
         public nuint mechanism;
         public IntPtr pParameter;
         public nuint parameterLen;
      }

      public struct CK_TOKEN_INFO
      {
         [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
         public byte[] label;
         [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
         public byte[] manufacturerId;
         [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
         public byte[] model;
         [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
         public byte[] serialNumber;
         public nuint flags;
         public nuint maxSessionCount;
         public nuint sessionCount;
         public nuint maxRwSessionCount;
         public nuint rwSessionCount;
         public nuint maxPinLen;
         public nuint minPinLen;
         public nuint totalPublicMemory;
         public nuint freePublicMemory;
         public nuint totalPrivateMemory;
         public nuint freePrivateMemory;
         public CK_VERSION hardwareVersion;
         public CK_VERSION firmwareVersion;
         [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
         public byte[] utcTime;
      }

      public struct CK_VERSION
      {
         public byte major;
         public byte minor;
      }

      public static string Tekst( byte[] a )
      {
         if( a == null )
            return "";
         string b = Encoding.UTF8.GetString( a );
         return b.TrimEnd( ' ', '\0' );
      }
   }
}
