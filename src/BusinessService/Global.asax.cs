using System;
using System.Configuration;
using System.IO;
using System.Web;
using SocketNamespace;

namespace BusinessService
{
    /// <summary>
    /// Creates the objects that the services and handlers read from Application[...], in the order
    /// their constructors need them.
    /// </summary>
    public class Global : HttpApplication
    {
        private static string[] m_settingNames = new string[] {
            "dataBaseName", "businessResourceDir", "adNetDomain", "amazonAccessKeyID",
            "amazonSecretAccessKey", "amazonResourceBucket", "socketIp" };

        protected void Application_Start(object sender, EventArgs e)
        {
            EventViewer eventViewer = new EventViewer("BusinessService");
            Application["eventViewer"] = eventViewer;
            UniKey uniKey = new UniKey(sitePath(ConfigurationManager.AppSettings["uniKeyConfig"]));
            Application["uniKey"] = uniKey;
            foreach (string name in m_settingNames)
            {
                string value = ConfigurationManager.AppSettings[name];
                Application[name] = (value == "") ? null : value;
            }
            Application["businessResourceDir"] = sitePath((string)Application["businessResourceDir"]);
            Application["cryptoManager"] = new CryptoManager(sitePath(ConfigurationManager.AppSettings["rsaKeyFile"]));
            Application["transactionManager"] = new TransactionManager(Application);
            Application["socketManager"] = new SocketManager(eventViewer, uniKey);
            Application["Facebook"] = new Facebook(ConfigurationManager.AppSettings["graphUrl"]);
            new AdManager(eventViewer);
        }

        private static string sitePath(string i_path)
        {
            return Path.Combine(HttpRuntime.AppDomainAppPath, i_path);
        }
    }
}
