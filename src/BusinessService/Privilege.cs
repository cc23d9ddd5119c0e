using System;
using System.Collections;
using System.Xml;

namespace BusinessService
{
    /// <summary>
    /// The rights of a signed-in user, read from the user info that the master sign-in returns:
    /// every table is allowed unless a Privileges/Table element names it with add, update or
    /// delete set to "0".
    /// </summary>
    public class Privilege
    {
        private Hashtable m_tables = new Hashtable(); // table name, XmlElement

        public Privilege(XmlElement i_userInfo)
        {
            foreach (XmlElement element in i_userInfo.GetElementsByTagName("Table"))
            {
                if (element.ParentNode.Name == "Privileges")
                    m_tables[element.GetAttribute("name")] = element;
            }
        }

        private bool allowed(string i_table, string i_right)
        {
            XmlElement element = m_tables[i_table] as XmlElement;
            return element == null || element.GetAttribute(i_right) != "0";
        }

        public bool canAddRecord(string i_table)
        {
            return allowed(i_table, "add");
        }

        public bool canUpdateRecord(string i_table)
        {
            return allowed(i_table, "update");
        }

        public bool canDeleteRecord(string i_table)
        {
            return allowed(i_table, "delete");
        }
    }

    /// <summary>
    /// Raised when a user changes a table without the right to.
    /// </summary>
    public class PrivilegeException : Exception
    {
        public PrivilegeException(string i_message)
            : base(i_message)
        {
        }
    }
}
