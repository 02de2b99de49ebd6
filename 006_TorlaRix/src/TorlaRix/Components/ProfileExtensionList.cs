/*
 * Keeps ProfileExtension entries in insertion order inside a private ArrayList and exposes typed
 * adding, lookup, removal and indexing over it. Profile holds one such list per plug-in GUID. It
 * adds entries with Add, enumerates them to find the highest version, and removes an originator's
 * entries by index, walking from the end.
 */
using System;
using System.Collections;
using TorlaRix.Components.Internal;

namespace TorlaRix.Components
{
	/// <summary>
	/// Serializable typed list of ProfileExtension objects.
	/// </summary>
	[Serializable()]
	public class ProfileExtensionList : IEnumerable
	{
		private ArrayList _list = new ArrayList();

		#region IList Members

		/// <summary>
		/// Returns the zero-based index that the new entry received.
		/// </summary>
		public int Add(ProfileExtension value)
		{
			return _list.Add(value);
		}
                                
		public void Clear()
		{
			_list.Clear();
		}

		/// <summary>
		/// Contains, IndexOf and Remove compare entries through the element's Equals. Remove does
		/// nothing when no entry matches.
		/// </summary>
		public bool Contains(ProfileExtension value)
		{
			return _list.Contains(value);
		}

		public int IndexOf(ProfileExtension value)
		{
			return _list.IndexOf(value);
		}

		public void Insert(int index, ProfileExtension value)
		{
			_list.Insert(index, value);
		}
        
		public bool IsFixedSize
		{
			get {return _list.IsFixedSize;}
		}

		public bool IsReadOnly
		{
			get {return _list.IsReadOnly;}
		}

		public void Remove(ProfileExtension value)
		{
			_list.Remove(value);
		}

		public void RemoveAt(int index)
		{
			_list.RemoveAt(index);
		}

		public ProfileExtension this[int index]
		{
			// Every member that stores an entry is typed, so this cast only meets ProfileExtension
			// or null.
			get {return (ProfileExtension) _list[index];}
			set {_list[index] = value;}
		}
        
		#endregion

		#region ICollection Members

		public void CopyTo(Array array, int index)
		{
			_list.CopyTo(array, index);
		}

		public int Count
		{
			get {return _list.Count;}
		}

		public bool IsSynchronized
		{
			get {return _list.IsSynchronized;}
		}

		public object SyncRoot
		{
			get {return _list.SyncRoot;}
		}

		#endregion
        
		#region IEnumerable Members

		/// <summary>
		/// The ArrayList enumerator throws if the list changes mid-loop, so callers must not remove
		/// entries inside a foreach over this list.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		#endregion
	}
}
