<%@ WebService Language="C#" Class="LoginService" %>
// Stand-in for the master sign-in server, which can't be had here. It answers from users.xml
// beside it and decrypts credentials with the service's own RSA key file (CryptoManager, from
// BusinessService.dll in bin/, which the start script copies there).
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.Services;
using System.Xml;
using BusinessService;

[WebService(Namespace = "http://tempuri.org/")]
public class LoginService : WebService
{
    private static Hashtable m_tokens = new Hashtable();

    private static CryptoManager m_cryptoManager = new CryptoManager(Path.Combine(HttpRuntime.AppDomainAppPath, ConfigurationManager.AppSettings["rsaKeyFile"]));

    private static XmlElement users()
    {
        XmlDocument users = new XmlDocument();
        users.Load(Path.Combine(HttpRuntime.AppDomainAppPath, "users.xml"));
        return users.DocumentElement;
    }

    // the user of encrypted token, key, email, password, or null when the token or user is unknown
    private static XmlElement findUser(string i_encryptedData)
    {
        string[] data = m_cryptoManager.rsaDecrypt(i_encryptedData);
        lock (m_tokens)
        {
            if (!m_tokens.ContainsKey(data[0]))
                return null;
            m_tokens.Remove(data[0]);
        }
        foreach (XmlElement user in users().ChildNodes)
        {
            if (user.GetAttribute("email") == data[2] && user.GetAttribute("password") == data[3])
                return user;
        }
        return null;
    }

    [WebMethod]
    public string RequestToken()
    {
        string token = m_cryptoManager.createToken();
        lock (m_tokens)
        {
            m_tokens[token] = true;
        }
        return token;
    }

    [WebMethod]
    public int GetBusinessId(string i_encryptedData)
    {
        XmlElement user = findUser(i_encryptedData);
        return user == null ? -1 : Convert.ToInt32(user.GetAttribute("businessId"));
    }

    [WebMethod]
    public XmlElement GetBusinessUserInfo(string i_encryptedData)
    {
        XmlElement user = findUser(i_encryptedData);
        if (user == null)
            return null;
        XmlDocument document = new XmlDocument();
        document.AppendChild(document.CreateElement("UserInfo"));
        XmlElement element = document.CreateElement("User");
        element.SetAttribute("businessId", user.GetAttribute("businessId"));
        element.SetAttribute("maxMonitors", user.GetAttribute("maxMonitors"));
        document.DocumentElement.AppendChild(element);
        return document.DocumentElement;
    }

    [WebMethod]
    public XmlElement GetCustomersInfo(string i_customerIdList)
    {
        XmlElement allUsers = users();
        XmlDocument document = new XmlDocument();
        document.AppendChild(document.CreateElement("Customers"));
        foreach (string id in i_customerIdList.Split(','))
        {
            foreach (XmlElement user in allUsers.ChildNodes)
            {
                if (user.GetAttribute("businessId") != id)
                    continue;
                XmlElement element = document.CreateElement("Customer");
                element.SetAttribute("id", id);
                element.SetAttribute("lite", user.GetAttribute("lite"));
                document.DocumentElement.AppendChild(element);
                break;
            }
        }
        return document.DocumentElement;
    }
}
