/*
 * Creates a new business as a copy of a template business. SaveTemplate copies each listed table's
 * rows for the template into this business inside one transaction, in the order of m_tableNames.
 * After the commit it starts a background thread that copies the template's resource files, either
 * between S3 keys or between local directories. The thread is not awaited, so its outcome does not
 * affect the database copy.
 */
using System;
using System.Linq;
using System.Data;
using System.Collections;
using System.Threading;

using Npgsql;
namespace BusinessService
{
	public class CreateTransaction : Transaction
	{
		private string m_amazonAccessKeyID = null;
		private string m_amazonSecretAccessKey = null;
		private string m_amazonResourceBucket = null;

		/// <summary>
		/// The order of the list is the order in which rows are inserted.
		/// </summary>
		private static String[] m_tableNames = new String[] {"globals", "modules", "resources",
            "category_values", 
			"catalog_items", "catalog_item_infos", "catalog_item_resources", "catalog_item_categories", 
            "player_data",
			"boards", "board_templates", "board_template_viewers", "campaigns", "campaign_channels", 
			"campaign_timelines", "campaign_boards", 
			"campaign_timeline_channels", "campaign_timeline_chanels", "campaign_timeline_board_templates",
			"campaign_timeline_board_viewer_channels", "campaign_channel_players","campaign_timeline_board_viewer_chanels", "campaign_timeline_chanel_players",
			"campaign_timeline_schedules", "campaign_timeline_sequences", 
            "campaign_banners",
			"music_channels", "music_channel_songs", "branches"};

		public CreateTransaction(String i_businessResourceDir, String i_amazonAccessKeyID, string i_amazonSecretAccessKey, string i_amazonResourceBucket, int i_businessId, EventViewer i_eventViewer) : 
			base(i_businessResourceDir, i_businessId, i_eventViewer)
		{
			m_amazonAccessKeyID = i_amazonAccessKeyID;
			m_amazonSecretAccessKey = i_amazonSecretAccessKey;
			m_amazonResourceBucket = i_amazonResourceBucket;
		}
        /// <summary>
        /// Inserts are done row by row; the deferred UPDATE statements run only after every table
        /// has been copied. Any failure rolls back and rethrows.
        /// </summary>
        public void SaveTemplate(NpgsqlConnection i_connection, int i_templateBusinessId)
        {
            NpgsqlTransaction transaction = i_connection.BeginTransaction();
            try
            {
                ArrayList multiStatements = new ArrayList();
                foreach (string tableName in m_tableNames)
                {
                    this.duplicateBusiness(i_connection, transaction, tableName, i_templateBusinessId, multiStatements);
                }
                foreach (string sql in multiStatements)
                {
                    this.GetData(sql, i_connection, transaction);
                }
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
            transaction.Commit();

			// S3 is chosen whenever an access key was supplied; otherwise resources are copied on
			// the local file system.
			if(m_amazonAccessKeyID != null)
			{
				CopyS3Resources copyS3Resources = new CopyS3Resources(m_amazonAccessKeyID, m_amazonSecretAccessKey, m_amazonResourceBucket, m_businessId, i_templateBusinessId);
				Thread thread = new Thread(new ThreadStart(copyS3Resources.DoWork));
				thread.Start();
			}
			else
			{
				CopyResources copyResources = new CopyResources(m_businessResourceDir, m_businessId, i_templateBusinessId);
				Thread thread = new Thread(new ThreadStart(copyResources.DoWork));
				thread.Start();
			}
        }
        /// <summary>
        /// Selects every template row of one table and inserts a copy of each; statements that must
        /// wait for all inserts are collected in i_updateArray.
        /// </summary>
        private void duplicateBusiness(NpgsqlConnection i_connection, NpgsqlTransaction i_transaction, String i_tableName, int i_templateBusinessId, ArrayList i_updateArray)
        {
            String sql = String.Format("SELECT * from {0} WHERE business_id='{1}'", i_tableName, i_templateBusinessId);
            DataSet dataset = this.GetData(sql, i_connection, i_transaction);
            foreach (DataRow row in dataset.Tables[0].Rows)
            {
                this.duplicateRecord(i_connection, i_transaction, i_tableName, row, dataset.Tables[0].Columns, i_updateArray);
            }
        }
        /// <summary>
        /// Builds one INSERT with every non-null column, each value written as a quoted string
        /// literal with single quotes doubled. The business_id column is replaced by this
        /// business's id.
        /// </summary>
        private void duplicateRecord(NpgsqlConnection i_connection, NpgsqlTransaction i_transaction, String i_tableName,
            DataRow i_row, DataColumnCollection i_columns, ArrayList i_updateArray)
        {
            String strColumn = "";
            String strValue = "";
            foreach (DataColumn column in i_columns)
            {
                Object columnData = i_row[column.ColumnName];
                // A null column is left out of the INSERT, so the database default applies.
                if (columnData is System.DBNull)
                {
                    continue;
                }
                else if(i_tableName == "category_values" && column.ColumnName == "parent_category_value_id")
                {
                    // The row's id is taken from the second column of the result set. The parent
                    // reference is set later by UPDATE, after every category_values row has been
                    // inserted.
                    string idColumnName = i_columns[1].ColumnName;
                    string oldCategoryValueId = i_row[idColumnName].ToString();
                    string update = string.Format("UPDATE {0} SET {1} = '{2}'WHERE business_id='{3}' AND {4}='{5}'",
                        i_tableName, column.ColumnName, columnData.ToString().Replace("'", "''"), m_businessId, idColumnName, oldCategoryValueId.Replace("'", "''"));
                    i_updateArray.Add(update);
                }
                else
                {
                    if(strColumn != "")
                    {
                        strColumn += ", ";
                        strValue += ", ";
                    }
                    strColumn += column.ColumnName;
                    if (column.ColumnName == "business_id")
                    {
                        strValue += "'" + m_businessId.ToString() + "'";
                    }
                    else
                    {
                        strValue += "'" + (columnData != null ? columnData.ToString().Replace("'", "''") : null) + "'";
                    }
                }
            }
            String sql = String.Format("INSERT INTO {0} ({1}) VALUES ({2})", i_tableName, strColumn, strValue);
            this.GetData(sql, i_connection, i_transaction);
        }
        private void copyResources(int i_templateBusinessId)
        {
        }
    }

	public class CopyResources
	{
		private String m_businessResourceDir = null;
		private int m_businessId;
		private int m_templateBusinessId;

		public CopyResources(String i_businessResourceDir, int i_businessId, int i_templateBusinessId)
		{
			m_businessResourceDir = i_businessResourceDir;
			m_businessId = i_businessId;
			m_templateBusinessId = i_templateBusinessId;
		}

		public void DoWork()
		{
			String templateResourceDir = m_businessResourceDir + "\\business" + m_templateBusinessId.ToString() + "\\resources";
			// Example: a base directory of "D:\res" and a template id of 7 give
			// "D:\res\business7\resources" as the source.
			String businessResourceDir = m_businessResourceDir + "\\business" + m_businessId.ToString() + "\\resources";
			Utility.IO.FileSystem.copyDirectory(templateResourceDir, businessResourceDir);
		}
	}

	public class CopyS3Resources
	{
		private String m_amazonAccessKeyID = null;
		private String m_amazonSecretAccessKey = null;
		private String m_amazonResourceBucket = null;

		private int m_businessId;
		private int m_templateBusinessId;

		public CopyS3Resources(String i_amazonAccessKeyID, string i_amazonSecretAccessKey, string i_amazonResourceBucket, int i_businessId, int i_templateBusinessId)
		{
			m_amazonAccessKeyID = i_amazonAccessKeyID;
			m_amazonSecretAccessKey = i_amazonSecretAccessKey;
			m_amazonResourceBucket = i_amazonResourceBucket;
			m_businessId = i_businessId;
			m_templateBusinessId = i_templateBusinessId;

		}

		/// <summary>
		/// Copies every object under the template prefix to the same relative key under this
		/// business's prefix in the same bucket, making each copy publicly readable. Pages through
		/// the listing until the response is not truncated.
		/// </summary>
		public void DoWork()
		{
			String templateResourceDir = string.Format("business{0}/resources", m_templateBusinessId);
			String businessResourceDir = string.Format("business{0}/resources", m_businessId);
			Amazon.S3.IAmazonS3 client;
			Amazon.S3.Model.ListObjectsRequest request;

			client = new Amazon.S3.AmazonS3Client(m_amazonAccessKeyID, m_amazonSecretAccessKey);
			request = new Amazon.S3.Model.ListObjectsRequest();
			request.Prefix = templateResourceDir;
			request.BucketName = m_amazonResourceBucket;
			do
			{
				Amazon.S3.Model.ListObjectsResponse response = client.ListObjects(request);
				for (int i=0; i < response.S3Objects.Count; ++i)
				{
					Amazon.S3.Model.S3Object obj = response.S3Objects[i];
					String templateKey = obj.Key;
					// Example: "business7/resources/logo.png" loses its prefix and leaves
					// "/logo.png", which becomes "business12/resources/logo.png" for business 12.
					String fileName = templateKey.Substring(templateResourceDir.Length);
					string businessKey = businessResourceDir + fileName;

					Amazon.S3.Model.CopyObjectRequest copyRequest = new Amazon.S3.Model.CopyObjectRequest();
					copyRequest.SourceBucket = m_amazonResourceBucket;
					copyRequest.SourceKey = templateKey;
					copyRequest.DestinationBucket = m_amazonResourceBucket;
					copyRequest.DestinationKey = businessKey;
					copyRequest.CannedACL = Amazon.S3.S3CannedACL.PublicRead;
					client.CopyObject(copyRequest);
				}
				if (response.IsTruncated)
				{
					request.Marker = response.NextMarker;
				}
				else
				{
					request = null;
				}
			} while (request != null);
		}
	}
}
