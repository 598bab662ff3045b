/*
 * Collects unhandled exceptions from the process, from unobserved tasks and from the Avalonia UI
 * thread, and sends each through Schrijf. Schrijf appends a stamped entry to drop-crash.log in
 * Instellingen.Map, logs it to Logboek with a new error code, counts it in Telemetrie and keeps a
 * one-line summary in Laatste. Haak and HaakDispatcher only register handlers, so they have to be
 * called before errors can be recorded.
 */
using System;
using System.IO;
using System.Text;

namespace Evriza.Drop {
	public static class Crashlog {
		public static string Pad {
			get { return Path.Combine(Instellingen.Map, "drop-crash.log"); }
		}

		public static string Laatste { get; private set; }

		public static void Haak() {
			AppDomain.CurrentDomain.UnhandledException += (s, e) => {
				Schrijf("onafgevangen", e.ExceptionObject as Exception, e.ExceptionObject);
			};
			System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) => {
				Schrijf("taak", e.Exception, null);
				// Marks the task exception as observed, so the runtime does not escalate it.
				e.SetObserved();
			};
		}

		public static void HaakDispatcher(Action<string> toon) {
			Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (s, e) => {
				Schrijf("venster", e.Exception, null);
				// Marking the error handled keeps the UI loop running. toon then gets the summary,
				// and any exception it throws is swallowed.
				e.Handled = true;
				try { if (toon != null) toon(Laatste); } catch (Exception) { }
			};
		}

		/// <summary>
		/// Swallows its own failures, so recording a crash never throws. With no exception, waarde
		/// is written and logged as a note, and telemetry is not counted.
		/// </summary>
		public static void Schrijf(string wat, Exception e, object waarde) {
			try {
				var tekst = new StringBuilder();
				tekst.AppendLine("── " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  (" + wat + ")");
				tekst.AppendLine("versie " + Licentie.Versie + ", " + System.Runtime.InteropServices.RuntimeInformation.OSDescription
					+ " " + System.Runtime.InteropServices.RuntimeInformation.OSArchitecture);
				tekst.AppendLine(e != null ? e.ToString() : Convert.ToString(waarde));
				tekst.AppendLine();
				Directory.CreateDirectory(Instellingen.Map);
				File.AppendAllText(Pad, tekst.ToString());
				string code = Logboek.NieuweFoutcode();
				if (e != null) Logboek.Uitzondering("crash." + wat, e, "code", code);
				else Logboek.Fout("notitie." + wat, "code", code, "tekst", Convert.ToString(waarde));
				if (e != null) Telemetrie.Tel("fout_onverwacht", 1);
				Laatste = Kort(e) + (e != null ? "  (" + code + ")" : "");
			} catch (Exception) { }
		}

		/// <summary>
		/// Reports the innermost exception, for example "IOException: message", because an outer
		/// wrapper says less about the cause.
		/// </summary>
		static string Kort(Exception e) {
			if (e == null) return "onbekende fout";
			Exception diep = e;
			while (diep.InnerException != null) diep = diep.InnerException;
			return diep.GetType().Name + ": " + diep.Message;
		}
	}
}
