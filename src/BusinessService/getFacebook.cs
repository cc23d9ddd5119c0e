/*
 * Answers album queries as JSON using the Facebook object from application state. The result
 * starts as "[]" and is replaced only for two kinds of request: an album list when isalbum is
 * "true", or a single album when albumid is given. Other parameter combinations keep "[]", and
 * exceptions replace it with "Error: " plus the message.
 */
using Microsoft.Win32;
using System;
using System.Web;
using System.Web.Security;

namespace BusinessService
{
    /// <summary>
    /// Summary description for facebook
    /// </summary>
    public class getFacebook : IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            string result = "[]";
            try
            {
                Facebook facebook = HttpContext.Current.Application["Facebook"] as Facebook;
                if (facebook == null)
                {
                    // With no Facebook object, returns before the content type is set, so the
                    // response body is empty.
                    return;
                }

                string username = context.Request.Params["username"];
                string media = context.Request.Params["media"];
                string isAlbum = context.Request.Params["isalbum"];
                string albumId = context.Request.Params["albumid"];
                string token = context.Request.Params["token"];
                
                // A request with only a username stops here and receives "[]".
                if (media == null && isAlbum == null && username != "" && username != null)
                {
                }
                else
                {
                    if (media != "" && username != "" && media != null)
                    { 
                    }
                    else if (isAlbum == "true" && username != "" && isAlbum != null)
                    {
                        result = facebook.getAlbumList(token, username);
                    }
                    else if (albumId != "" && albumId != null)
                    {
                        result = facebook.getAlbum(albumId);
                    }
                }              
            }
            catch (Exception ex)
            {
                result = "Error: " + ex.Message;
            }
        
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.Write(result);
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
