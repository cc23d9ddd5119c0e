namespace BusinessService
{
    /// <summary>
    /// This class is used to record the relationship between the business content and the content of this business was received
    /// </summary>
    public class AdInDomainBusinessPackageContent
    {
        // This is the id of this business
        private int m_businessId;

        // This is the id of this business station content
        private int m_adInDomainBusinessPackageContentId;

        // This is the id of the out content that has received by us
        private int m_adOutPackageContentId;

        /// <param name="i_businessId">this is the id of the incoming business</param>
        /// <param name="i_adInDomainBusinessPackageContentId">this is the id of the incoming ad business package content in domain</param>
        /// <param name="i_adOutPackageContentId">this is the id of the outgoing ad package content</param>
        public AdInDomainBusinessPackageContent(int i_businessId, int i_adInDomainBusinessPackageContentId, int i_adOutPackageContentId)
        {
            m_businessId = i_businessId;
            m_adInDomainBusinessPackageContentId = i_adInDomainBusinessPackageContentId;
            m_adOutPackageContentId = i_adOutPackageContentId;
        }

        /// <param name="i_adPackage">this is the out package</param>
        /// <param name="i_sqlStatment">this is the sql clause to be used to write in the database</param>
        /// <param name="i_lastAdInDomainBusinessPackageContentId">this is the last id in the 'ad in domain business contents' incoming id</param>
        /// <param name="i_changelistId">this is the changelist id of this change</param>
        public void buildStatment(AdPackage i_adPackage, ref string i_sqlStatment, int i_changelistId, int i_adInDomainBusinessPackageId, ref int i_lastAdInDomainBusinessPackageContentId)
        {
            // Lets check if we need to build a new ad incoming business package content
            if (m_adInDomainBusinessPackageContentId == -1)
            {
                // An id of -1 marks an entry not yet stored, so a new id is taken by incrementing
                // the shared last id first; for example a last id of 57 gives this entry 58 and
                // leaves the caller holding 58 for the next entry.
                m_adInDomainBusinessPackageContentId = ++i_lastAdInDomainBusinessPackageContentId;

                // The entry keeps its new id, so a second call finds it no longer -1 and adds no
                // second insert. Change type 1 marks an added row; each statement ends with a
                // newline so several can be joined into one batch.
                i_sqlStatment += string.Format("INSERT INTO ad_in_domain_business_package_contents (business_id, ad_in_domain_business_package_content_id, changelist_id, change_type, ad_in_domain_business_package_id, ad_package_content_id) VALUES ({0}, {1}, {2}, 1, {3}, {4});\n", m_businessId, m_adInDomainBusinessPackageContentId, i_changelistId, i_adInDomainBusinessPackageId, m_adOutPackageContentId);
            }
        }

        /// <param name="i_sqlStatment">this is the sql clause to be used to write in the database</param>
        /// <param name="i_changelistId">this is the changelist id of this change</param>
        public void buildDeleteStatment(ref string i_sqlStatment, int i_changelistId)
        {
            // Rows are never removed here; change type 3 marks them deleted under the given
            // changelist. This statement has no trailing newline, unlike the insert, so a
            // following statement is appended directly after the semicolon.
            i_sqlStatment += string.Format("UPDATE ad_in_domain_business_package_contents SET changelist_id={0}, change_type=3 WHERE business_id={1} AND ad_in_domain_business_package_content_id={2};", i_changelistId, m_businessId, m_adInDomainBusinessPackageContentId);
        }
    }
}
