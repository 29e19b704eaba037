/*
 * Gathers the files that make up one upload, keyed by local source path. Script files and media
 * files are kept in separate dictionaries, and referenced URLs are kept in a set.
 * SAWebUploadFileInfo holds each file's target name, plus an optional ID and ETag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;

namespace ZennoLix.Weblib
{
	public class SAWebUploadFileInfo
	{
		public string TargetName { get; set; }
		public string FileID { get; set; }
		public string FileEtag { get; set; }

		public SAWebUploadFileInfo(string name, string id = null, string etag = null)
		{
			this.TargetName = name;
			this.FileID = id;
			this.FileEtag = etag;
		}

		public override string ToString()
		{
			return "Name: " + TargetName + ", ID: " + FileID + ", ETag: " + FileEtag;
		}
	}

	public class SAWebUploadFileEntity
	{
		public string RootFolderPath { get; private set; }
		public string MediaFolderPath { get; private set; }

		private Dictionary<string, SAWebUploadFileInfo> _scriptFiles = new Dictionary<string, SAWebUploadFileInfo>();
		private Dictionary<string, SAWebUploadFileInfo> _mediaFiles = new Dictionary<string, SAWebUploadFileInfo>();
		private HashSet<Uri> _referencedUrl = new HashSet<Uri>();

		/// <summary>
		/// Sums both dictionaries, so a path added once as script and once as media counts twice.
		/// </summary>
		public int TotalFileCount { get { return _scriptFiles.Count() + _mediaFiles.Count(); } }

		public void AddScriptFile(string sourceFilePath, SAWebUploadFileInfo item)
		{
			// Dictionary.Add throws ArgumentException if this source path is already present.
			this._scriptFiles.Add(sourceFilePath, item);
		}

		public void AddMediaFile(string sourceFilePath, SAWebUploadFileInfo item)
		{
			this._mediaFiles.Add(sourceFilePath, item);
		}

		public void AddReferencedUrl(Uri url)
		{
			// A duplicate URL is ignored by the set.
			this._referencedUrl.Add(url);
		}

		/// <summary>
		/// These return the live dictionaries, so callers can change the entity's contents through
		/// them.
		/// </summary>
		internal Dictionary<string, SAWebUploadFileInfo> ScriptFiles { get { return _scriptFiles; } }
		internal Dictionary<string, SAWebUploadFileInfo> MediaFiles { get { return _mediaFiles; } }
		/// <summary>
		/// Returns a copy of the set, so later additions do not show in it.
		/// </summary>
		internal IEnumerable<Uri> ReferencedUrls { get { return _referencedUrl.ToArray(); } }

		public SAWebUploadFileEntity(string rootFolderPath, string mediaFolderPath)
		{
			RootFolderPath = rootFolderPath;
			MediaFolderPath = mediaFolderPath;
		}
	}
}
