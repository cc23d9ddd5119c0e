using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;

namespace BusinessService.MasterService
{
    /// <summary>
    /// Web-reference proxy of the master's LoginService (its Url is set by the caller).
    /// </summary>
    [WebServiceBinding(Name = "LoginServiceSoap", Namespace = "http://tempuri.org/")]
    public class LoginService : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://tempuri.org/RequestToken", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string RequestToken()
        {
            return (string)Invoke("RequestToken", new object[0])[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetBusinessId", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int GetBusinessId(string i_encryptedData)
        {
            return (int)Invoke("GetBusinessId", new object[] { i_encryptedData })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetBusinessUserInfo", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlElement GetBusinessUserInfo(string i_encryptedData)
        {
            return (XmlElement)Invoke("GetBusinessUserInfo", new object[] { i_encryptedData })[0];
        }

        [SoapDocumentMethod("http://tempuri.org/GetCustomersInfo", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlElement GetCustomersInfo(string i_customerIdList)
        {
            return (XmlElement)Invoke("GetCustomersInfo", new object[] { i_customerIdList })[0];
        }
    }
}
