using System;
using System.Net;
using System.Text;

namespace BusinessService
{
    /// <summary>
    /// Reads a user's photo albums from the Graph API and hands its JSON back as it came.
    /// </summary>
    public class Facebook
    {
        private string m_graphUrl;

        public Facebook(string i_graphUrl)
        {
            m_graphUrl = i_graphUrl.TrimEnd('/');
        }

        public string getAlbumList(string i_token, string i_username)
        {
            return get(string.Format("{0}/{1}/albums?access_token={2}", m_graphUrl, Uri.EscapeDataString(i_username), Uri.EscapeDataString(i_token ?? "")));
        }

        public string getAlbum(string i_albumId)
        {
            return get(string.Format("{0}/{1}/photos", m_graphUrl, Uri.EscapeDataString(i_albumId)));
        }

        private string get(string i_url)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                return client.DownloadString(i_url);
            }
        }
    }
}
