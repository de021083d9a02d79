/*
 * A result row with no table of its own: sqlite-net fills its properties by matching query column
 * names, so a query's column aliases must use these names, and columns it lacks keep their
 * defaults.
 */
namespace vib.db
{
	// a row of a query over the project's database: a content, or a document content with its document
	public class Responce
	{
		public int id { get; set; }
		public int content_id { get; set; }
		public int document_id { get; set; }
		public string uuid { get; set; }
		public string external_uuid { get; set; }
		public DocumentType document_type { get; set; }
		public ContentType content_type { get; set; }
		public DocumentContentType type { get; set; }
		public DocumentContentSubType sub_type { get; set; }
		public byte[] location { get; set; }
		public string name { get; set; }
		public int project_revision_id { get; set; }
		public int number { get; set; }
	}
}
