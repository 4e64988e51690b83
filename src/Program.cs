/*
 * Sets the process-wide security protocol to TLS 1.2, enables visual styles, then runs the Planner
 * form as the main window.
 */
using System;
using System.Net;
using System.Windows.Forms;
internal static class Program {
    [STAThread] static void Main() {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Planner());
    }
}
