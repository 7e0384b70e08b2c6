using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;
using DraroTia;

namespace Security.Tests
{
    /// <summary>
    /// Passport mode: the passport is the listener of LoginManagerClientTests' kind, answering 200.
    /// </summary>
    public class LoginFormTests
    {
        [Test, Apartment(ApartmentState.STA)]
        public void LoginOpensTheDialogAndEscapeCancelsIt()
        {
            System.Net.HttpListener server = new System.Net.HttpListener();
            string baseUrl = "http://127.0.0.1:" + (18900 + new Random().Next(90)) + "/";
            server.Prefixes.Add(baseUrl);
            server.Start();
            new Thread(() => { while (server.IsListening) { try { server.GetContext().Response.Close(); } catch { return; } } }) { IsBackground = true }.Start();
            loginManagerUtils.SWHttpService.mPassportUrl = baseUrl.TrimEnd('/');
            string title = null;
            Application.Idle += CloseWithEscape;
            try
            {
                Assert.IsNull(new LoginManagerClient().login());
                Assert.AreEqual("3DPassport-Login", title);
            }
            finally
            {
                Application.Idle -= CloseWithEscape;
                server.Close();
            }

            void CloseWithEscape(object sender, EventArgs e)
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form is LoginForm && form.Visible)
                    {
                        title = form.Text;
                        Message msg = new Message();
                        typeof(LoginForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { msg, Keys.Escape });
                        return;
                    }
                }
            }
        }
    }
}
