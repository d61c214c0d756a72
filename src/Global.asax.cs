/*
 * Sets up application-wide state at startup and screens plain-HTTP requests. Application_Start
 * puts the private token, the transaction registry and its lock into Application state, where the
 * OnTimeRemote constructor reads them. It then loads OnTime.config if that file exists and
 * publishes the parsed settings as AppDomain data. Application_BeginRequest reads those settings
 * back to decide whether a non-HTTPS request is ended before it is handled.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Collections.Generic;
using System.IO;
using System.Configuration;
using Telrino.OnTime.Settings;
using Telrino.Common.Data;
using Telrino.Common.Utilities;
using Telrino.OnTime.DataLayer;

namespace OnTimeRemoteServer
{
    public class Global : System.Web.HttpApplication
    {

        protected void Application_Start(object sender, EventArgs e)
        {
            Application["PrivateSecurityToken"] = Guid.Empty;
            // One dictionary shared by every request and service instance; all access to it in the
            // service goes through the lock object stored on the next line.
            Application["OnTimeRemoteTransactions"] = new Dictionary<Guid, TransactionHelper>();
            Application["OnTimeRemoteTransactionsLock"] = new object();
            try {
                string path = AppDomain.CurrentDomain.BaseDirectory;
                if (!path.EndsWith("\\", StringComparison.Ordinal) && !path.EndsWith("/", StringComparison.Ordinal))
                    path += "\\";
                // Example: a base directory of "C:\site" becomes "C:\site\bin\". Any exception
                // here is swallowed, so startup continues without the path being set.
                Utils.ApplicationAssemblyPath = path + @"bin\";
            }
            catch {}
            var configFilePath = AppDomain.CurrentDomain.BaseDirectory +
                                 "\\OnTime.config";
            if(File.Exists(configFilePath)) {
                var settings = AppSettings.Deserialize(configFilePath);
                AppDomain.CurrentDomain.SetData("AppSettings", settings);
                // A blank SecurityToken yields a new random Guid on each application start;
                // otherwise the string must parse as a Guid or the Guid constructor throws.
                Application["PublicSecurityToken"] = string.IsNullOrEmpty(settings.SecurityToken) ? Guid.NewGuid() : new Guid(settings.SecurityToken);
                Application["OnTimeRemoteConString"] = settings.ConString;
            }
            else {
                // On this branch the PublicSecurityToken and OnTimeRemoteConString keys are never
                // stored in Application state.
                GlobalSettings.SupportCachedSettings = false; // we need to support cached settings to use a config file
            }

        }
        
        protected void Application_BeginRequest(object sender, EventArgs e) {
            // HTTPS requests always proceed.
            if(Request.IsSecureConnection) return;
            var appSettings = AppDomain.CurrentDomain.GetData("AppSettings") as AppSettings;
            // With no config file loaded, web.config's enterpriseRequiresSSL decides. Only a value
            // that parses as false lets the request through; a missing or unparsable value ends
            // it.
            if(appSettings == null) {
                var enterpriseRequiresSSL = ConfigurationManager.AppSettings["enterpriseRequiresSSL"];
                bool enterpriseRequiresSSLValue;
                if(bool.TryParse(enterpriseRequiresSSL, out enterpriseRequiresSSLValue) &&
                   !enterpriseRequiresSSLValue)
                    return;
                Response.End();
            }
            else if(appSettings.EnterpriseRequiresSSL) {
                Response.End();
            }
        }
    }
}
