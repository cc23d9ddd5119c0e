using System;
using System.Linq;
using System.Web;

using System.Net;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Security;

namespace BusinessService
{
    /// <summary>
    /// Summary description for getFacebookToken
    /// </summary>
    public class getFacebookToken : IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            try
            {
                string appID = "YOUR_FACEBOOK_APP_ID";
                string appSecret = "YOUR_FACEBOOK_APP_SECRET";
                string redirect = "http://sso.example/sso.ashx";
                string scope = "user_videos,user_photos,email,public_profile,user_friends";
                string code = context.Request.Url.Query;

                //facebook redirects back with a fragment string identifier
                if(code != null && code.Contains("access_token"))
                {                  
                    string[] pairs = code.Split('&');
                    foreach(string pair in pairs)
                    {
                        string[] param = pair.Split('=');
                        if(param.Length >=2)
                        {
                            string paramName = param[0].Trim(new char[] { '?', ' ' });
                            string paramValue = param[1].Trim();

                            if (paramName ==  "access_token")  
                                code = paramValue;   
                        }
                    }                    
                }


               // if no code parameter redirect to LoginDialog url
                if (code == "" || code == null) 
                {
                    string loginUrl1Template = "https://www.facebook.com/dialog/oauth?client_id={0}&redirect_uri={2}&scope={3}&response_type=token";
                    string loginUrl1 = string.Format(loginUrl1Template, appID, appSecret, redirect, scope);
                    context.Response.ContentType = "text/html";
                    context.Response.Write("<a href=" + loginUrl1 + ">Login With Facebook</a>");

                    //this redict to the handler with parameters serSingOnServer?access_token"
                    context.Response.Write("<script>if(window.location.hash) {var hash = window.location.hash.substring(1);var url = '" + redirect + "?';window.location.href = url+hash;}</script>");
                    return;
                }

                string loginUrl2Template = "https://graph.facebook.com/oauth/access_token?client_id={0}&client_secret={1}&grant_type=fb_exchange_token&fb_exchange_token={2}";
                string loginUrl2 = string.Format(loginUrl2Template, appID, appSecret, code);

                //sent request for access token
                ServicePointManager.Expect100Continue = false;
                string Code = "";
                HttpWebRequest webRequest1 = (HttpWebRequest)HttpWebRequest.Create(loginUrl2);
                webRequest1.Method = "GET";
                webRequest1.ContentType = "application/x-www-form-urlencoded";
                using (WebResponse webResponse1 = webRequest1.GetResponse())
                using (System.IO.StreamReader reader1 = new System.IO.StreamReader(webResponse1.GetResponseStream()))
                    Code = reader1.ReadToEnd();

                string[] pairs2 = Code.Split('&');
                string accessToken = "";
                foreach (string pair2 in pairs2)
                {
                    string[] param = pair2.Split('=');
                    if (param.Length >= 2)
                    {
                        string paramName = param[0].Trim(new char[] { '?', ' ' });
                        string paramValue = param[1].Trim();

                        if (paramName == "access_token")
                            accessToken = paramValue;
                    }
                }                

                context.Response.ContentType = "text/plain";
                context.Response.Write(accessToken);
            }
            catch (Exception ex)
            {
                context.Response.ContentType = "text/plain";
                context.Response.Write("Error: " + ex.Message);
            }
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
