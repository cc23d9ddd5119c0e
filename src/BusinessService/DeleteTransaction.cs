/*
 * Deletes a business's rows from every listed table, going through the list in reverse order, then
 * deletes the business's resource directory. A failed DELETE on one table, or a failed directory
 * delete, is swallowed so that the remaining steps still run.
 */
using System;

using Npgsql;


namespace BusinessService
{
    public class DeleteTransaction : Transaction
    {
        private static String[] m_tableNames = new String[] {

			"globals", "modules", "boards", "campaigns", "campaign_timelines", "campaign_boards", 
			"board_templates", "board_template_viewers", 
			"campaign_timeline_chanels", "campaign_timeline_board_templates",
			"campaign_timeline_board_viewer_chanels", "campaign_timeline_chanel_players",
			"campaign_channels", "campaign_timeline_board_viewer_channels", 
			"campaign_channel_players", "campaign_timeline_sequences", "campaign_timeline_schedules", 
            "campaign_sequences", "campaign_sequence_schedules", "campaign_sequence_timelines",
            "campaign_banners", "campaign_timeline_banner_chanels",
            "campaign_events",
			"resources",
			"music_channel_songs",
			"catalog_items", "catalog_item_infos", "catalog_item_resources", "catalog_item_resource_groups",
			"catalog_item_categories", "category_values", 
			"module_data_names", "module_data_values", "branches", "branch_stations", "station_ads"};

        public DeleteTransaction(String i_businessResourceDir, int i_businessId, EventViewer i_eventViewer)
            : base(i_businessResourceDir, i_businessId,  i_eventViewer)
        {
        }
        /// <summary>
        /// Both the deletes and the directory use i_businessId, not the id given to the
        /// constructor.
        /// </summary>
        public void DeleteAccount(NpgsqlConnection i_connection, int i_businessId)
        {
            NpgsqlTransaction transaction = i_connection.BeginTransaction();
            try
            {
                for (int i = m_tableNames.Length-1; i >= 0; --i)
                {
                    String tableName = m_tableNames[i];
                    try
                    {
                        String sql = String.Format("DELETE FROM {0} WHERE business_id='{1}'", tableName, i_businessId);
                        this.GetData(sql, i_connection);
                    }
                    catch(Exception )
                    {
                    }
                }
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
            transaction.Commit();
            try
            {
                Utility.IO.FileSystem.DeleteDirectory(m_businessResourceDir + "\\business" + i_businessId.ToString());
            }
            catch (Exception )
            {
            }
        }
    }
}
