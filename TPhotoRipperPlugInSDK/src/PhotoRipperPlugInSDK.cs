/*
 * Defines the data types and loading mechanism shared between a host and its photo-ripping
 * plug-ins. A host builds a TPhotoRipperPlugInLoader from a DLL path. The loader loads that
 * assembly by reflection and creates an instance of TPhotoRipperPlugIn.PlugIn typed as
 * IPhotoRipperPlugIn. The host checks isReady or hasError before calling the plug-in, whose
 * methods classify URLs and return AlbumList or AlbumPicList collections.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Reflection;

namespace TPhotoRipperPlugInSDK
{
	#region CUniqueStringList protected collect
	public class CUniqueStringList : Collection<string>
	{
		/// <summary>
		/// Collection.Add and Insert both route through here, so a string already present is
		/// silently dropped and the count stays unchanged.
		/// </summary>
		protected override void InsertItem(int index, string item)
		{
			if (!(Contains(item))) base.InsertItem(index, item);
		}
	}
	#endregion

	#region Album/AlbumList/AlbumPicList public structs, collect
	// Albums & BaseURL
	public struct Album
	{
		public string albumURL;
		public string albumName;
		public Album(string aAlbumName, string aAlbumURL)
		{
			albumName = aAlbumName;
			albumURL = aAlbumURL;
		}
		public override string ToString()
		{
			return string.Format("{0}    ({1})", albumName, albumURL);
		}
	}

	public class AlbumList : Collection<Album>
	{
		private string _baseURL;
		private string _listName;

		public string baseURL { get { return _baseURL; } set { _baseURL = value; } }
		public string listName { get { return _listName; } set { _listName = value; } }
		public AlbumList()
		{}
		public AlbumList(string aBaseURL)
		{
			baseURL = aBaseURL;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		/// <summary>
		/// Given an Album, this returns true when any held item has the same albumURL; any other
		/// argument falls back to reference equality.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is Album)) return base.Equals(obj);
			Album aA = (Album)obj;

			foreach (Album A in this.Items)
			{
				if (A.albumURL == aA.albumURL) return true;
			}

			return base.Equals(obj); 
		}

		/// <summary>
		/// Contains compares Album structs field by field through the default comparer, so an album
		/// is skipped only when both its name and URL match an existing entry.
		/// </summary>
		protected override void InsertItem(int index, Album item)
		{
			if (!(Contains(item))) base.InsertItem(index, item);
		}

	}

	// Album pictures & Referer
	public struct AlbumPicItem
	{
		public string url;
		public string referer;
		public AlbumPicItem(string aURL, string aReferer)
		{
			url = aURL;
			referer = aReferer;
		}
	}

	public class AlbumPicList : Collection<AlbumPicItem>
	{
		private string _baseURL;
		private string _albumName;

		public string baseURL { get { return _baseURL; } set { _baseURL = value; } }
		public string albumName { get { return _albumName; } set { _albumName = value; } }
		public AlbumPicList()
		{
			_baseURL = string.Empty;
			_albumName = string.Empty;
		}
		/// <summary>
		/// Unlike the parameterless constructor, this leaves albumName null rather than empty.
		/// </summary>
		public AlbumPicList(string aBaseURL)
		{
			baseURL = aBaseURL;
		}
	}
	#endregion

	#region PlugInLoader & PlugInLoaderList class
	public class TPhotoRipperPlugInLoader
	{
		private Assembly _asmb;
		private object _obj;
		private IPhotoRipperPlugIn _plugIn;
		private string _lastError;
		/// <summary>
		/// Failures are recorded in _lastError instead of thrown, including an InvalidCastException
		/// when the created object does not implement the interface.
		/// </summary>
		public TPhotoRipperPlugInLoader(string aPlugInPath)
		{
			bool bExists = File.Exists(aPlugInPath);
			if (!(bExists))
				_lastError = "DLL file not exists.";
			else
			{
				try
				{
					_asmb = Assembly.LoadFrom(aPlugInPath);
					if (_asmb==null)
					{
						_lastError = "Load PlugIn assembly failed";
						return;
					}
					// If the assembly lacks this type, CreateInstance yields null, so isReady is
					// false while hasError stays false.
					_obj = _asmb.CreateInstance("TPhotoRipperPlugIn.PlugIn");
					_plugIn = (IPhotoRipperPlugIn)_obj;
 				}
				catch (Exception e)
				{
					_lastError = e.Message;
				}
			}
		}

		public bool isReady { get { return (_plugIn!=null); } }
		public bool hasError { get { return (!string.IsNullOrEmpty(_lastError)); } }
		public string lastError { get { return _lastError; } }
		public IPhotoRipperPlugIn plugIn { get { return _plugIn; } }
	}

	public class TPhotoRipperPlugInLoaderList : Collection<TPhotoRipperPlugInLoader>
	{}
	#endregion

	#region IPhotoRipperPlugIn interface definition
	/// <summary>
	/// IPhotoRipperPlugIn
	/// </summary>
	public interface IPhotoRipperPlugIn
	{
		string PlugInName { get; }
		string Author { get; }
		string TargetSiteURL { get; }
		URLType GetURLType(string aURL);
		AlbumList GetAlbumList(string aURL, string aReferer);
		AlbumList GetAlbumList(string aURL, string aReferer, string aUsername, string aPassword);
		AlbumPicList GetAlbumPicList(string aURL, string aReferer);
		AlbumPicList GetAlbumPicList(string aURL, string aReferer, string aUsername, string aPassword);
		string GetLoginedCookie(string aUsername, string aPassword);
	}

	public enum URLType
	{
		IsNothing,IsAlbumList,IsAlbum
	}
	#endregion
}
