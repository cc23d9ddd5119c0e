/*
 * Exception with a fixed message about exceeding player licenses.
 */
using System;

namespace BusinessService
{
    public class LicensesException : Exception
    {
        public LicensesException()
            : base("Exceed number of player licenses")
        {
        }
    }
}
