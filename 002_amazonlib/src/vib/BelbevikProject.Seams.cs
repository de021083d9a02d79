/*
 * Adds to BelbevikProject a flag for reduced local storage, a reader of the cloud database's text
 * chunks in batches, and the fields that its nested classes er, fo and fd carry between steps.
 */
using System.Collections.Generic;
using vib;
using amazon.lib.db;

namespace amazon.lib
{
	// The fields of BelbevikProject's nested helper classes that the decompiled pieces use and no piece declares:
	// the commit scan (er: the project, the branch being committed and what it gathers), and the closures of the
	// update's saving of document part contents (fo, with its outer scope fd).
	internal partial class BelbevikProject
	{
		// the project keeps only a reduced set of its files locally (the rest stays in the cloud)
		internal bool FileSystemReduced { get { return !Params.SyncVimed; } }

		private sealed partial class er
		{
			public BelbevikProject zx;
			public vib.db.ProjectRev branch;
			// the number the cloud gave the committed revision
			public int commit_branch_number;
			/// <summary>
			/// The collection lists start empty, so code filling them never meets null.
			/// </summary>
			public List<IContent> all_content = new List<IContent>();
			public IContent trumbContent;
			public List<ContentJsonTo> contentsJson = new List<ContentJsonTo>();
			public List<DocumentJsonTo> docsJson = new List<DocumentJsonTo>();
			public List<DocumentContentJsonTo> documentContentsJson = new List<DocumentContentJsonTo>();
			public List<DocumentPartJsonTo> docPartsJson = new List<DocumentPartJsonTo>();
			public List<DocumentPartContentJsonTo> documentPartContentsJson = new List<DocumentPartContentJsonTo>();
		}

		// the next batch of a category's text chunks from the cloud's database, read from chunksIter on
		IDictionary<ulong, string> LoadRemoteChunksListCore(string category, ref IEnumerator<ulong> chunksIter, out bool hasMoreItems)
		{
			IDictionary<ulong, string> chunks;
			// The returned flag says whether GetChunksBatch reported more items for this category;
			// the chunks are keyed by a number.
			hasMoreItems = S3Sample.DBClient.GetChunksBatch(category, out chunks, chunksIter);
			return chunks;
		}

		private sealed partial class fo
		{
			public fd abl;
		}

		private sealed class fd
		{
			public BelbevikProject aar;
		}
	}
}
