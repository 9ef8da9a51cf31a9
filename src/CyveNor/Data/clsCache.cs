/*
 * Keeps a process-wide in-memory cache of objects keyed by string, each wrapped with an expiry
 * time computed when it is stored. Two-part keys are joined as "ClassName:ObjectName", which lets
 * ClearCacheByClassName remove a whole group; other methods clear entries by prefix, regex, expiry
 * or all at once. Expired entries are purged only when a read hits one or a clear method runs.
 * Removing an entry disposes its wrapper, which in turn disposes the cached value when that value
 * is disposable.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyveNor.Data
{
	public static class clsCache
	{
		public static Hashtable CachedObjects { get; set; } = new Hashtable();

		//durata di default (minuti) degli oggetti in cache
		private const double DefaultTTL = 60;

		private const string CacheName = "localCache";

		public static void SetCache(string ClassName, string ObjectName, object ObjectToCache, double TTLMinutes = DefaultTTL)
		{
			SetCache(ClassName + ":" + ObjectName, ObjectToCache, TTLMinutes);
		}

		public static void SetCache(string ObjectName, object ObjectToCache, double TTLMinutes = DefaultTTL)
		{
			// Overwrites any entry under the same key. The expiry is now plus TTLMinutes, so the
			// default 60 gives one hour from this call.
			CachedObjects[ObjectName] = new clsCacheObject(ObjectName, ObjectToCache, TTLMinutes);
		}

		public static void ClearCacheByClassName(string ClassName)
		{
			if (CachedObjects != null)
			{
				// Matches the text before the first colon, ignoring case, so "Orders" clears
				// "orders:list"; a key with no colon is compared whole. ToList copies the keys so
				// that removing entries inside the loop does not break enumeration.
				foreach (var key in CachedObjects.Keys.Cast<string>().Where(x => x?.Split(':')[0].ToLower() == ClassName.ToLower()).ToList())
				{
					try
					{
						if (CachedObjects[key] is IDisposable)
						{
							((IDisposable)CachedObjects[key]).Dispose();
						}
					}
					catch { }

					CachedObjects.Remove(key);
				}
			}
		}

		public static object GetCache(string ClassName, string ObjectName)
		{
			return GetCache(ClassName + ":" + ObjectName);
		}

		public static object GetCache(string ObjectName)
		{
			object oRetVal = null;
			try
			{
				clsCacheObject CacheObj = null;

				// A value stored straight into CachedObjects without the wrapper makes this cast
				// throw, and the empty catch below turns that into a null result.
				CacheObj = (clsCacheObject)CachedObjects[ObjectName];

				if (CacheObj != null)
				{
					if (CacheObj.ExpireDate >= DateTime.Now)
					{
						oRetVal = CacheObj.ObjectToCache;
					}
					else
					{
						// Reading an expired entry returns null and sweeps every expired entry,
						// not only this one.
						ClearExpired();
					}
				}
			}
			catch (Exception)
			{
			}

			return oRetVal;
		}

		public static void ClearAllCache()
		{
			if (CachedObjects != null)
			{
				foreach (var item in CachedObjects.Values)
				{
					try
					{
						if (item is IDisposable)
						{
							((IDisposable)item).Dispose();
						}
					}
					catch { }
				}
				CachedObjects.Clear();
			}
		}

		public static void ClearCacheByPrefix(string Prefix)
		{
			if (CachedObjects != null)
			{
				foreach (string key in CachedObjects.Keys.Cast<string>().ToList())
				{
					// Ordinal, so this prefix match is case-sensitive, unlike
					// ClearCacheByClassName.
					if (key.StartsWith(Prefix, StringComparison.Ordinal))
					{
						try
						{
							if (CachedObjects[key] is System.IDisposable)
							{
								((System.IDisposable)CachedObjects[key]).Dispose();
							}
						}
						catch { }

						CachedObjects.Remove(key);
					}
				}
			}
		}

		public static void ClearExpired()
		{
			if (CachedObjects != null)
			{
				foreach (string key in CachedObjects.Keys.Cast<string>().ToList())
				{
					// Assumes every stored value is a clsCacheObject.
					clsCacheObject CacheObj = (clsCacheObject)CachedObjects[key];

					if (CacheObj.ExpireDate < DateTime.Now)
					{
						try
						{
							CacheObj.Dispose();
						}

						catch { }
						CachedObjects.Remove(key);

					}
				}
			}
		}

		public static void ClearCacheByRegex(string RegExSearch)
		{
			if (CachedObjects != null)
			{
				foreach (string key in CachedObjects.Keys.Cast<string>().ToList())
				{
					// Unanchored, so the pattern may match anywhere in the key.
					if (Regex.Match(key, RegExSearch).Success)
					{
						try
						{
							if (CachedObjects[key] is System.IDisposable)
							{
								((System.IDisposable)CachedObjects[key]).Dispose();
							}
						}
						catch { }

						CachedObjects.Remove(key);
					}
				}
			}
		}

		[Serializable]
		public class clsCacheObject : IDisposable
		{
			public string ObjectName;

			public object ObjectToCache { get; set; }
			public double TTLMinutes;
			public DateTime ExpireDate;

			public clsCacheObject(string ObjectName, object ObjectToCache, double TTLMinutes)
			{
				this.ObjectName = ObjectName;
				this.ObjectToCache = ObjectToCache;
				this.TTLMinutes = TTLMinutes;
				this.ExpireDate = DateTime.Now.AddMinutes(TTLMinutes);
			}

			public void Dispose()
			{
				(ObjectToCache as IDisposable)?.Dispose();
			}
		}
	}
}
