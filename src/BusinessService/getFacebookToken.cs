/*
 * Obtains a Facebook access token in two passes through the same handler. When the query string is
 * empty, it writes a login link plus a script. The script reloads the redirect URL with the
 * browser's URL fragment as its query, because fragments never reach the server. When the query
 * carries access_token, the token is sent to the Graph endpoint with the fb_exchange_token grant,
 * and the token found in the reply is written as plain text.
 */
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
                // Url.Query includes the leading '?', which the name trimming below removes. It is
                // an empty string when there is no query.
                string code = context.Request.Url.Query;

                //facebook redirects back with a fragment string identifier
                if(code != null && code.Contains("access_token"))
                {                  
                    string[] pairs = code.Split('&');
                    foreach(string pair in pairs)
                    {
                        // Only the text between the first and second '=' is taken as the value.
                        // "?access_token=abc&expires_in=5" yields "abc".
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
                    string loginDialogUrlTemplate = "https://www.facebook.com/dialog/oauth?client_id={0}&redirect_uri={2}&scope={3}&response_type=token";
                    // The template has no {1}, so the secret passed as that argument does not
                    // appear in the link; only id, redirect and scope do.
                    string loginDialogUrl = string.Format(loginDialogUrlTemplate, appID, appSecret, redirect, scope);
                    context.Response.ContentType = "text/html";
                    context.Response.Write("<a href=" + loginDialogUrl + ">Login With Facebook</a>");

                    //this redict to the handler with parameters serSingOnServer?access_token"
                    context.Response.Write("<script>if(window.location.hash) {var hash = window.location.hash.substring(1);var url = '" + redirect + "?';window.location.href = url+hash;}</script>");
                    return;
                }

                string accessTokenUrlTemplate = "https://graph.facebook.com/oauth/access_token?client_id={0}&client_secret={1}&grant_type=fb_exchange_token&fb_exchange_token={2}";
                string accessTokenUrl = string.Format(accessTokenUrlTemplate, appID, appSecret, code);

                //sent request for access token
                ServicePointManager.Expect100Continue = false;
                string responseText = "";
                HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(accessTokenUrl);
                webRequest.Method = "GET";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                // The using blocks dispose of the response and reader even if reading throws.
                using (WebResponse webResponse = webRequest.GetResponse())
                using (System.IO.StreamReader reader = new System.IO.StreamReader(webResponse.GetResponseStream()))
                    responseText = reader.ReadToEnd();

                // The reply is parsed as &-separated name=value pairs. A reply without an
                // access_token pair leaves the written token empty.
                string[] responsePairs = responseText.Split('&');
                string accessToken = "";
                foreach (string responsePair in responsePairs)
                {
                    string[] param = responsePair.Split('=');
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
                // Also catches the WebException that GetResponse throws for a non-success HTTP
                // status.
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
