/*
 * Once run has been launched, it checks every second whether the last action is older than
 * m_nTimeOut seconds. If so, it sets m_bLogOut and stops checking until start is called again.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Client_View {
    public class Waiter {

        static private bool bRun = false;

        public Waiter() {
        }
        public static async void run() {

            while (true) {

                if (Waiter.bRun) {

                    // Timeout is in seconds, so a value of 300 gives five idle minutes.
                    TimeSpan nTS = new TimeSpan(0, 0, App.m_mp.m_nTimeOut);

                    if (App.m_mp.m_dtLastAction + nTS < DateTime.Now) {

                        App.m_mp.m_bLogOut = true;
                        Waiter.bRun = false;
                    }
                }
                await Task.Delay(1000);
            }
        }
        static public void start() {

            bRun = true;
        }
        static public void stop() {

            bRun = false;
        }
    }
}
