namespace BusinessService
{
    public class AdminEngineHelper
    {
        /// <summary>
        /// The change_type values of the business tables.
        /// </summary>
        public enum ChangeType
        {
            NEW = 1,
            UPDATE = 2,
            DELETE = 3
        }
    }
}
