/*
 * Finds what the current branch changed compared with the main revision, then gathers the branch's
 * rows into JSON transfer lists. do_scan_changes walks three tables in turn (Content,
 * DocumentContent, DocumentPartContent). It deletes rows that match their main-revision
 * counterpart and wraps every remaining row that has a location as an IContent in all_content. The
 * collect methods convert rows of the same branch into contentsJson, docsJson and
 * documentContentsJson. Every method works through the shared fields branch and zx and the
 * connection passed in, so collect methods run after do_scan_changes see only the rows it kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vib;
using vim;

namespace amazon.lib
{
  internal partial class BelbevikProject : vib.Project
  {
    private sealed partial class er
    {
      /// <summary>
      /// Always returns ok. Any row lookup through First() that finds nothing throws instead of
      /// returning a failure result.
      /// </summary>
      public ResultInfo do_scan_changes(SQLite.SQLiteConnection dbc)
      {
        // A zero result means no main revision exists. When the result equals the branch's own id,
        // there is nothing to compare against either, so main_revision stays null and every row
        // with a location is treated as changed.
        int hasMainRevision = zx.Prj4_QueryLastRevision(vib.db.ProjectBranchType.main);
        SQLite.TableQuery<vib.db.Content> curr_items;
        vib.db.ProjectRev main_revision = null;
        if (hasMainRevision != 0 && hasMainRevision != branch.id)
        {
          SQLite.TableQuery<vib.db.ProjectRev> all = dbc.Table<vib.db.ProjectRev>();
          main_revision = all.Where(row => row.id == hasMainRevision).First();
        }
        SQLite.TableQuery<vib.db.Content> all2 = dbc.Table<vib.db.Content>();
        curr_items = all2.Where(row => row.project_revision_id == branch.id);
        if (curr_items != null)
        {
          foreach (vib.db.Content o in curr_items)
          {
            bool done = false;
            if (main_revision != null)
            {
              vib.db.Responce info = zx.queryContent(o.content_type, main_revision);
              if (info != null)
              {
                // Equal location strings mean the row is unchanged. Otherwise a content object is
                // built so IsLocalEquals can decide whether the local data still matches main's
                // location.
                if (vib.Utils.IsEquals(o.location, info.location))
                {
                  done = true;
                }
                else
                {
                  if (o.location != null)
                  {
                    vib.Project.IContent content = zx.createContent(o.id, o.content_type, o.location, null);
                    if (content != null)
                    {
                      done = content.IsLocalEquals(info.location);
                    }
                  }
                }
                if (done)
                {
                  // Rows matching main are removed from the branch, so they are neither collected
                  // here nor emitted later by do_collect_contents_json.
                  dbc.Delete<vib.db.Content>(o.id);
                }
              }
            }
            // A row is kept when there is no main revision, no main counterpart, or a real
            // difference. Rows with a null location are neither deleted nor collected.
            if (!done && o.location != null)
            {
              vib.Project.IContent content = zx.createContent(o.id, o.content_type, o.location, null);
              if (content != null)
              {
                all_content.Add(content);
                // Besides joining all_content, a thumb512 row is remembered in trumbContent; if
                // several exist, the last one enumerated wins.
                if (o.content_type == vib.db.ContentType.thumb512)
                {
                  trumbContent = content;
                }
              }
            }
          }
        }
        // Only a stored value of exactly 1 turns the setting on; any other value keeps vimed
        // syncing enabled.
        bool no_sync_vimed = zx.Prj4_ProjectSettings().no_sync_vimed == 1;
        SQLite.TableQuery<vib.db.DocumentContent> curr_escontents = dbc.Table<vib.db.DocumentContent>().Where(row => row.project_revision_id == branch.id);
        if (curr_escontents != null)
        {
          foreach (vib.db.DocumentContent o in curr_escontents)
          {
            if (no_sync_vimed)
            {
              // For these four vim content types the owning document is looked up without a
              // revision. If it is a vimed document, the row is skipped outright: not compared,
              // not deleted and not collected.
              if (o.type == vib.db.DocumentContentType.vimdx ||
                  o.type == vib.db.DocumentContentType.viml ||
                  o.type == vib.db.DocumentContentType.vima ||
                  o.type == vib.db.DocumentContentType.vimb
                  )
              {
                vib.db.Responce document = zx.queryDocumentContent(o.document_id, o.type, null);
                if (document.document_type == vib.db.DocumentType.vimed)
                {
                  continue;
                }
              }
            }
            bool done = false;
            if (main_revision != null)
            {
              vib.db.Responce info = zx.queryDocumentContent(o.document_id, o.type, main_revision);
              if (info != null)
              {
                // A differing sub_type skips the comparison entirely, so the row stays as changed
                // even when its location is identical to main's.
                if (o.sub_type == info.sub_type)
                {
                  if (vib.Utils.IsEquals(o.location, info.location))
                  {
                    done = true;
                  }
                  else
                  {
                    if (o.location != null)
                    {
                      vib.db.Document document = dbc.Table<vib.db.Document>().Where(row => row.id == o.document_id).First();
                      vib.Project.IContent content = zx.createDocumentContent(o.id, document.type, o.type, o.sub_type, o.location, null);
                      if (content != null)
                      {
                        done = content.IsLocalEquals(info.location);
                      }
                    }
                  }
                  if (done)
                  {
                    dbc.Delete<vib.db.DocumentContent>(o.id);
                  }
                }
              }
            }
            if (!done && o.location != null)
            {
              vib.db.Document document = dbc.Table<vib.db.Document>().Where(row => row.id == o.document_id).First();
              vib.Project.IContent content = zx.createDocumentContent(o.id, document.type, o.type, o.sub_type, o.location, null);
              if (content != null)
              {
                all_content.Add(content);
              }
            }
          }
        }
        // With vimed syncing on and the runtime being gui or Play, vimed bodies stored under other
        // revisions are pulled into this branch when their files are present locally.
        if (!no_sync_vimed)
        {
          if (vim.HostApp.runtime == vim.HostApp.Runtime.gui || vim.HostApp.runtime == vim.HostApp.Runtime.Play)
          {
            List<vib.db.Responce> docs = zx.queryDocuments(vib.db.DocumentType.vimed, vib.db.DocumentContentType.vimed, null);
            if (docs != null)
            {
              foreach (vib.db.Responce info in docs)
              {
                if (info.location != null)
                {
                  // Iterates every enum value from viml through vimdx inclusive, relying on their
                  // numeric order.
                  for (vib.db.DocumentContentType type = vib.db.DocumentContentType.viml; type <= vib.db.DocumentContentType.vimdx; ++type)
                  {
                    vib.db.Responce res_body = zx.queryDocumentContent(info.id, type, null);
                    // Bodies already owned by the branch are excluded here, since the loop over
                    // DocumentContent above has handled them.
                    if (res_body != null && res_body.location != null && res_body.project_revision_id != branch.id)
                    {
                      vib.Project.IContent content = zx.createDocumentContent(res_body.content_id, vib.db.DocumentType.vimed, type, res_body.sub_type, res_body.location, null);
                      bool hasExists = false;
                      int ps = content.Pathes();
                      for (int i = 0; i < ps; ++i)
                      {
                        if (!content.IsEmpty(i))
                        {
                          vim.ItemLocation loc = content.GetLocation(i);
                          // A path counts only if it is non-empty, has bit 2 of cloud_flags clear,
                          // and exists locally. The first such path ends the search.
                          if ((loc.cloud_flags & 2) == 0 && content.IsLocalExistByIndex(i, null))
                          {
                            hasExists = true;
                            break;
                          }
                        }
                      }
                      if (hasExists)
                      {
                        SQLite.TableQuery<vib.db.DocumentContent> rows = dbc.Table<vib.db.DocumentContent>().Where(row => row.id == res_body.content_id);
                        vib.db.DocumentContent content_row = rows.First();
                        // The loaded row serves as the template for a new branch row: it gets a
                        // fresh 32-hex-digit uuid ("N" format, no dashes) and the branch's
                        // revision id before being inserted.
                        content_row.uuid = Guid.NewGuid().ToString("N");
                        content_row.project_revision_id = branch.id;
                        dbc.Insert(content_row);
                        // The content object is rebuilt from the inserted row so all_content
                        // refers to the branch's copy rather than the other revision's row.
                        content = zx.createDocumentContent(content_row.id, vib.db.DocumentType.vimed, type, res_body.sub_type, res_body.location, null);
                        all_content.Add(content);
                      }
                    }
                  }
                }
              }
            }
          }
        }
        SQLite.TableQuery<vib.db.DocumentPartContent> curr_empcontents = dbc.Table<vib.db.DocumentPartContent>().Where(row => row.project_revision_id == branch.id);
        if (curr_empcontents != null)
        {
          foreach (vib.db.DocumentPartContent o in curr_empcontents)
          {
            bool done = false;
            if (main_revision != null)
            {
              vib.db.Responce info = zx.queryDocumentPartContent(o.document_part_id, o.type, main_revision);
              if (info != null)
              {
                // Unlike the document loop, sub_type and location are tested together here. For
                // example, a differing sub_type with an identical location still falls to
                // IsLocalEquals, which may mark the row done and delete it.
                if (o.sub_type == info.sub_type &&
                    vib.Utils.IsEquals(o.location, info.location))
                {
                  done = true;
                }
                else
                {
                  if (o.location != null)
                  {
                    vib.db.DocumentPart document = dbc.Table<vib.db.DocumentPart>().Where(row => row.id == o.document_part_id).First();
                    vib.Project.IContent content = zx.createDocumentPartContent(o.id, document.type, o.type, o.sub_type, o.location, null);
                    if (content != null)
                    {
                      done = content.IsLocalEquals(info.location);
                    }
                  }
                }
                if (done)
                {
                  dbc.Delete<vib.db.DocumentPartContent>(o.id);
                }
              }
            }
            if (!done && o.location != null)
            {
              // The owning DocumentPart supplies the type needed to build the content. First()
              // throws if that part row is missing.
              vib.db.DocumentPart document = dbc.Table<vib.db.DocumentPart>().Where(row => row.id == o.document_part_id).First();
              vib.Project.IContent content = zx.createDocumentPartContent(o.id, document.type, o.type, o.sub_type, o.location, null);
              if (content != null)
              {
                all_content.Add(content);
              }
            }
          }
        }
        return new ResultInfo(Result.ok, null, null);
      }

      public ResultInfo do_collect_contents_json(SQLite.SQLiteConnection dbc)
      {
        // Appends to contentsJson without clearing it, so calling this twice adds every row twice.
        SQLite.TableQuery<vib.db.Content> curr_items = dbc.Table<vib.db.Content>().Where(row => row.project_revision_id == branch.id);
        if (curr_items != null)
        {
          foreach (vib.db.Content o in curr_items)
          {
            amazon.lib.db.ContentJsonTo json = new amazon.lib.db.ContentJsonTo(o);
            contentsJson.Add(json);
          }
        }
        return ResultInfo.Ok;
      }

      public ResultInfo do_collect_documents_json(SQLite.SQLiteConnection dbc)
      {
        // Documents are selected by created_project_revision_id, so only documents created in this
        // branch are emitted. Content rows, by contrast, are filtered on project_revision_id.
        SQLite.TableQuery<vib.db.Document> curr_docs = dbc.Table<vib.db.Document>().Where(row => row.created_project_revision_id == branch.id);
        if (curr_docs != null)
        {
          foreach (vib.db.Document o in curr_docs)
          {
            amazon.lib.db.DocumentJsonTo json = new amazon.lib.db.DocumentJsonTo(o);
            docsJson.Add(json);
          }
        }
        return ResultInfo.Ok;
      }

      public ResultInfo do_collect_document_contents_json(SQLite.SQLiteConnection dbc)
      {
        SQLite.TableQuery<vib.db.DocumentContent> curr_escontents = dbc.Table<vib.db.DocumentContent>().Where(row => row.project_revision_id == branch.id);
        if (curr_escontents != null)
        {
          foreach (vib.db.DocumentContent o in curr_escontents)
          {
            // The parent document is fetched so the JSON identifies it by uuid rather than by the
            // local database id. First() throws if the document row is missing.
            vib.db.Document document = dbc.Table<vib.db.Document>().Where(row => row.id == o.document_id).First();
            amazon.lib.db.DocumentContentJsonTo json = new amazon.lib.db.DocumentContentJsonTo(o, document.uuid);
            documentContentsJson.Add(json);
          }
        }
        return ResultInfo.Ok;
      }
    }
  }
}
