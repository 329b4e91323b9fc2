/*
 * Entry point. A named mutex within the user session makes a second launch show a message and
 * exit. Otherwise the app runs MainForm, and any exception escaping the message loop appears in a
 * dialog.
 */
using System;
using System.Threading;
using System.Windows.Forms;
namespace ValmeTix.DailyMedsVitals {
    internal static class Program {
        [STAThread] private static void Main() {
            // The using block holds the mutex for the whole run.
            bool created; using(var mutex=new Mutex(true,"Local\\ValmeTixDailyMedsVitalsRetail",out created)){
                if(!created){AppDialog.Show("Daily Meds & Vitals is already running.","Daily Meds & Vitals");return;}
                Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
                try{Application.Run(new MainForm());}
                catch(Exception ex){AppDialog.Show(ex.Message,"Daily Meds & Vitals could not open");}
            }
        }
    }
}
