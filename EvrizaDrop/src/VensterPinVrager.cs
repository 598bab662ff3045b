/*
 * Shows the PIN dialog and messages for callers on any thread: each call posts the dialog work to
 * the UI thread and blocks the caller until that work is done. Vraag returns the PIN bytes from a
 * PinVenster; Melding shows a message and discards the result.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using TalbeNia.Signing;
using System;
using System.Threading.Tasks;

namespace Evriza.Drop
{
    /// <summary>
    /// De venster-PIN-vrager: vraagt de PIN-code in een venster op de UI-draad
    /// en toont meldingen daar.
    /// </summary>
    public sealed class VensterPinVrager : IPinVrager
    {
        private readonly Window _eigenaar;

        private readonly PinTeksten _teksten;

        public VensterPinVrager(Window eigenaar, PinTeksten teksten)
        {
            _eigenaar = eigenaar;
            _teksten = teksten ?? new PinTeksten();
        }

        public byte[] Vraag(Pkcs11Token token, Pkcs11Certificaat cert)
        {
            return OpUiDraad(async () =>
            {
                var venster = new PinVenster(token, cert, _teksten);
                await venster.ShowDialog(_eigenaar);
                return venster.Pincode;
            });
        }

        public void Melding(string tekst, string titel)
        {
            OpUiDraad<object>(async () => { await Evriza.Drop.Melding.Toon(_eigenaar, titel, tekst); return null; });
        }

        private static T OpUiDraad<T>(System.Func<Task<T>> werk)
        {
            // Carries the result from the UI thread back to the waiting caller.
            var klaar = new TaskCompletionSource<T>();

            Dispatcher.UIThread.Post(
                async () =>
                {
                    try
                    {
                        T waarde = await werk();
                        klaar.TrySetResult(waarde);
                    }
                    catch (Exception)
                    {
                        // Niet opnieuw gooien; de vrager mag elke melding verdragen.
                        klaar.TrySetResult(default!);
                    }
                });

            // Blocks the calling thread until the posted work has set a result; when the dialog
            // fails, Vraag gets null.
            return klaar.Task.GetAwaiter().GetResult();
        }
    }
}
