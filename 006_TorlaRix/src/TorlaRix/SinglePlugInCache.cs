/*
 * Keeps an in-memory index of plug-ins and their types, filled from an XML file by Load or step by
 * step through AddPlugIn and AddReferencedTypeInfo. Four maps are kept in step: Guid to versions,
 * PlugInName to PlugInInformation, type Guid to a per-owner map of TypeInformation, and interface
 * name to the set of TypeInformation implementing it. A fifth map links interface names to
 * assembly names. AddPlugIn and RemovePlugIn update the first four together, so a change to one of
 * these paths must be mirrored in the other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace TorlaRix
{
	/// <summary>
	/// The lookup members hand out the cache's live collections, not copies.
	/// </summary>
	internal class SinglePlugInCache
	{
		#region construction

		public SinglePlugInCache()
		{ }

        #endregion construction

        #region actions / properties

        /// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/SinglePlugInCache/PublicMethods/Load/*' />
        internal void Load(string stPath)
		{
			if (stPath == null)
			{
				throw new ArgumentNullException("stPath");
			}
			//remove all plugins from the cache
			this.Clear();

			// Load replaces all content, because the cache is cleared before parsing; if the file
			// fails partway, the cache keeps only the entries added before the failure.
			XmlDocument doc = new XmlDocument();
			//prevent DTD details.
			doc.XmlResolver = null;

			#region load document and iterate top level elements

			// doc.Load throws on a missing file or malformed XML; setting XmlResolver to null
			// above stops external DTDs and entities from being fetched.
			doc.Load(stPath);
			// Only direct children of the root are read. PlugIn elements become full plug-ins,
			// top-level Type elements become interface-owned types, and InterfaceTypeToAssembly
			// elements fill the assembly map; any other node is ignored.
			foreach (XmlNode node in doc.DocumentElement)
			{
				#region 'PlugIn' element

				XmlElement element = node as XmlElement;
				if (element != null && element.Name == "PlugIn")
				{
					PlugInInformation plugInInfo = new PlugInInformation(element);
					// Passing true lets this plug-in's interface mappings overwrite existing ones,
					// so later entries in the file win.
					this.AddPlugIn(plugInInfo, true);
				}

				#endregion 'PlugIn' element
				#region 'Type' element

				else if(node is XmlElement && node.Name == "Type")
				{
					// This constructor reads CodeBase and AssemblyName from the element itself,
					// and the type is then filed under the key "[Interface] " plus that assembly
					// name.
					TypeInformation typeInfo = new TypeInformation(element);
					AddReferencedTypeInfo(typeInfo);
				}

				#endregion 'Type' element
				#region 'InterfaceTypeToAssembly' element

				else if(node is XmlElement && node.Name == "InterfaceTypeToAssembly")
				{
					string stInterfaceTypeName = OptimizedXmlHelper.ReadStringAttribute(element, "Interface");
					string stAssemblyName = OptimizedXmlHelper.ReadStringAttribute(element, "Assembly");
					// Indexer assignment, so a repeated interface name keeps the last assembly
					// seen instead of throwing.
					_itfTypeNameToAssemblyName[stInterfaceTypeName] = stAssemblyName;
				}

				#endregion 'InterfaceTypeToAssembly' element
			}

			#endregion load document and iterate top level elements
		}

		/// <summary>
		/// Adds a plugin to the cache.
		/// </summary>
		/// <param name="plugInInfo"></param>
		/// <param name="bOverwriteExistingInterfaceNames"></param>
		internal void AddPlugIn(PlugInInformation plugInInfo, bool bOverwriteExistingInterfaceNames)
		{
			#region remove the plugin, if it does already exist

			// An existing name is removed first, so its version is listed only once and its old
			// types leave every index before the new ones are added.
			PlugInInformation existingPlugInInfo = this.GetPlugInInformation(plugInInfo.Name);
			if (existingPlugInInfo != null)
			{
				this.RemovePlugIn(plugInInfo.Name);
			}

			#endregion remove the plugin, if it does already exist
			#region add plugin directly

			#region append version number to a given Guid in '_plugInGuidToVersions'

			List<Version> versions;
			_plugInGuidToVersions.TryGetValue(plugInInfo.Name.Guid, out versions);
			if (versions == null)
			{
				versions = new List<Version>();
				_plugInGuidToVersions[plugInInfo.Name.Guid] = versions;
			}
			// Example: adding G 1.0 and then G 2.0 gives G -> [1.0, 2.0]; versions keep the order
			// in which they were added.
			versions.Add(plugInInfo.Name.Version);

			#endregion append version number to a given Guid in '_plugInGuidToVersions'
			#region add plugin info to '_plugInNameToPlugInInfo'

			_plugInNameToPlugInInfo[plugInInfo.Name] = plugInInfo;

			#endregion add plugin info to '_plugInNameToPlugInInfo'
			#region refresh '_typeGuidToTypeInfos'

			foreach (TypeInformation typeInfo in plugInInfo.TypeInfosFast)
			{
				Dictionary<string, TypeInformation> dicOwnerKeyToTypeInfo;
				_typeGuidToTypeInfos.TryGetValue(typeInfo.TypeGuid, out dicOwnerKeyToTypeInfo);
				if (dicOwnerKeyToTypeInfo == null)
				{
					dicOwnerKeyToTypeInfo = new Dictionary<string, TypeInformation>();
					_typeGuidToTypeInfos[typeInfo.TypeGuid] = dicOwnerKeyToTypeInfo;
				}
				// The cast holds because every TypeInformation built by PlugInInformation gets an
				// OwningPlugInComponent. Its key, for example "[PlugIn] Guid=... Version=1.0",
				// lets one type Guid coexist across plug-in versions and interface owners.
				string key = ((OwningPlugInComponent)typeInfo.OwningComponent).GetKey();
				dicOwnerKeyToTypeInfo[key] = typeInfo;
			}

			#endregion refresh '_typeGuidToTypeInfos'
			#region refresh '_itfTypeNameToTypeInfos'

			foreach (TypeInformation typeInfo in plugInInfo.TypeInfosFast)
			{
				foreach (string stItfTypeName in typeInfo.ItfTypesFast)
				{
					HashSet<TypeInformation> typeInfos;
					_itfTypeNameToTypeInfos.TryGetValue(stItfTypeName, out typeInfos);
					if (typeInfos == null)
					{
						typeInfos = new HashSet<TypeInformation>();
						_itfTypeNameToTypeInfos[stItfTypeName] = typeInfos;
					}
					// TypeInformation does not override Equals, so the set compares references; a
					// type that lists the same interface twice is stored once.
					typeInfos.Add(typeInfo);
				}
			}

			#endregion refresh '_itfTypeNameToTypeInfos'
			#region extend '_itfTypeNameToAssemblyName'

			// When overwriting is not allowed, an existing mapping is kept and only new interface
			// names are added.
			foreach (KeyValuePair<string, string> interfaceAssemblyMapping in plugInInfo.InterfaceToAssemblyName)
			{
				if (_itfTypeNameToAssemblyName.ContainsKey(interfaceAssemblyMapping.Key))
				{
					if (bOverwriteExistingInterfaceNames)
					{
						_itfTypeNameToAssemblyName[interfaceAssemblyMapping.Key] = interfaceAssemblyMapping.Value;
					}
				}
				else
				{
					_itfTypeNameToAssemblyName[interfaceAssemblyMapping.Key] = interfaceAssemblyMapping.Value;
				}
			}

			#endregion extend '_itfTypeNameToAssemblyName'

			#endregion add plugin directly
		}

		/// <summary>
		/// Adds a new <b>TypeInformation</b> object to the cache.
		/// </summary>
		internal void AddReferencedTypeInfo(TypeInformation referencedTypeInfo)
		{
			if (referencedTypeInfo == null)
			{
				throw new ArgumentNullException("referencedTypeInfo");
			}

			#region refresh '_typeGuidToTypeInfos'

			Dictionary<string, TypeInformation> dicOwnerKeyToTypeInfo;
			_typeGuidToTypeInfos.TryGetValue(referencedTypeInfo.TypeGuid, out dicOwnerKeyToTypeInfo);
			if (dicOwnerKeyToTypeInfo == null)
			{
				dicOwnerKeyToTypeInfo = new Dictionary<string, TypeInformation>();
				_typeGuidToTypeInfos[referencedTypeInfo.TypeGuid] = dicOwnerKeyToTypeInfo;
			}

			// A later call with the same owner key and type Guid replaces the entry in this map.
			// The interface sets below compare references, so they receive the new instance
			// alongside any earlier one.
			string key = referencedTypeInfo.OwningComponent.GetKey();
			dicOwnerKeyToTypeInfo[key] = referencedTypeInfo;

			#endregion refresh '_typeGuidToTypeInfos'
			#region refresh '_itfTypeNameToTypeInfos'

			foreach (string stItfTypeName in referencedTypeInfo.ItfTypesFast)
			{
				HashSet<TypeInformation> typeInfos;
				_itfTypeNameToTypeInfos.TryGetValue(stItfTypeName, out typeInfos);
				if (typeInfos == null)
				{
					typeInfos = new HashSet<TypeInformation>();
					_itfTypeNameToTypeInfos[stItfTypeName] = typeInfos;
				}
				typeInfos.Add(referencedTypeInfo);
			}

			#endregion refresh '_itfTypeNameToTypeInfos'
		}

		/// <summary>
		/// Removes a given <b>PlugInInformation</b> object from the cache.
		/// </summary>
		/// <param name="plugInName"></param>
		internal void RemovePlugIn(PlugInName plugInName)
		{
			if (plugInName == null)
			{
				throw new ArgumentNullException("plugInName");
			}
			// Unlike the lookup methods, removing an unknown name throws
			// PlugInDoesNotExistException instead of returning quietly.
			PlugInInformation plugInInfo = this.GetPlugInInformation(plugInName);
			if (plugInInfo == null)
			{
				throw new PlugInDoesNotExistException(plugInName);
			}

			#region remove version number from existing Guid in '_plugInGuidToVersions'

			List<Version> versions;
			_plugInGuidToVersions.TryGetValue(plugInName.Guid, out versions);
			if (versions != null)
			{
				versions.Remove(plugInName.Version);
				// Empty version lists are removed so that GetPlugIns returns only Guids that still
				// have a version.
				if (versions.Count == 0)
				{
					_plugInGuidToVersions.Remove(plugInName.Guid);
				}
			}

			#endregion remove version number from existing Guid in '_plugInGuidToVersions'
			#region remove plugin info from '_plugInNameToPlugInInfo'

			_plugInNameToPlugInInfo.Remove(plugInName);

			#endregion remove plugin info from '_plugInNameToPlugInInfo'
			#region refresh '_typeGuidToTypeInfos'

			foreach (TypeInformation typeInfo in plugInInfo.TypeInfosFast)
			{
				Dictionary<string, TypeInformation> dicOwnerKeyToTypeInfo;
				_typeGuidToTypeInfos.TryGetValue(typeInfo.TypeGuid, out dicOwnerKeyToTypeInfo);
				if (dicOwnerKeyToTypeInfo != null)
				{
					// The key is rebuilt from the stored owner the same way as when adding, so
					// only this plug-in version's entry is removed; other owners under the same
					// type Guid stay.
					string key = typeInfo.OwningComponent.GetKey();
					dicOwnerKeyToTypeInfo.Remove(key);
					if (dicOwnerKeyToTypeInfo.Count == 0)
					{
						_typeGuidToTypeInfos.Remove(typeInfo.TypeGuid);
					}
				}
			}

			#endregion refresh '_typeGuidToTypeInfos'
			#region refresh '_itfTypeNameToTypeInfos'

			foreach (TypeInformation typeInfo in plugInInfo.TypeInfosFast)
			{
				foreach (string stItfTypeName in typeInfo.ItfTypesFast)
				{
					HashSet<TypeInformation> typeInfos;
					_itfTypeNameToTypeInfos.TryGetValue(stItfTypeName, out typeInfos);
					if (typeInfos != null)
					{
						typeInfos.Remove(typeInfo);
						if (typeInfos.Count == 0)
						{
							// Empty sets are removed too. Removal leaves the entries in
							// _itfTypeNameToAssemblyName unchanged.
							_itfTypeNameToTypeInfos.Remove(stItfTypeName);
						}
					}
				}
			}

			#endregion refresh '_itfTypeNameToTypeInfos'
        }

        #endregion actions / properties
        #region internal methods

        /// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/SinglePlugInCache/PublicProperties/TypeGuidToComponentDataKeys/*' />
        internal IEnumerable<Guid> TypeGuidToTypeInfosKeys
		{
			// This is a live key view, so enumerating it while plug-ins are added or removed makes
			// the enumerator throw.
			get { return _typeGuidToTypeInfos.Keys; }
		}

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/SinglePlugInCache/PublicProperties/TypeGuidToComponentDataValues/*' />
		internal IEnumerable<Dictionary<string, TypeInformation>> TypeGuidToTypeInfosValues
		{
			get { return _typeGuidToTypeInfos.Values; }
		}

		/// <summary>
		/// Returns the type infos of a given type guid.
		/// </summary>
		internal bool TryGetTypeInfosByTypeGuid(Guid typeGuid, out Dictionary<string, TypeInformation> typeInfos)
		{
			// The inner per-owner map itself is returned, so the caller sees later changes and any
			// edit by the caller changes the cache.
			return _typeGuidToTypeInfos.TryGetValue(typeGuid, out typeInfos);
		}

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/SinglePlugInCache/PublicMethods/GetPlugIns/*'  />
		internal ICollection<Guid> GetPlugIns()
		{
			// The Guid collection is a live view of the dictionary keys, not a snapshot.
			return _plugInGuidToVersions.Keys;
		}

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/SinglePlugInCache/PublicMethods/GetPlugInVersions/*'  />
		internal ICollection<Version> GetPlugInVersions(Guid plugInGuid)
		{
			List<Version> versionsOfPlugIn;
			if (_plugInGuidToVersions.TryGetValue(plugInGuid, out versionsOfPlugIn))
			{
				return versionsOfPlugIn;
			}
			// Unknown Guids get a shared zero-length array, which is fixed-size, so Add on it
			// throws. Known Guids return the cache's own mutable list.
			return SinglePlugInCache.EMPTY_VERSION_ARRAY;
		}

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/SinglePlugInCache/PublicMethods/GetPlugInInformation/*' />
		internal PlugInInformation GetPlugInInformation(PlugInName plugInName)
		{
			PlugInInformation plugInInfo;
			if (_plugInNameToPlugInInfo.TryGetValue(plugInName, out plugInInfo))
			{
				return plugInInfo;
			}
			// Absent names give null rather than an exception; AddPlugIn relies on this to test
			// for an existing entry.
			return null;
		}

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/SinglePlugInCache/PublicMethods/Clear/*' />
		internal void Clear()
		{
			// Clear empties every index, including the interface-to-assembly map that RemovePlugIn
			// leaves untouched.
			_typeGuidToTypeInfos.Clear();
			_plugInGuidToVersions.Clear();
			_plugInNameToPlugInInfo.Clear();
			_itfTypeNameToTypeInfos.Clear();
			_itfTypeNameToAssemblyName.Clear();
		}

        #endregion internal methods

        #region data members

        static readonly Version[] EMPTY_VERSION_ARRAY = new Version[0];
		#region plugin management members

		/// <summary>
		/// Key: The Guid of the single plugin. Value: The versions of the single plugin.
		/// </summary>
		private readonly Dictionary<Guid, List<Version>> _plugInGuidToVersions = new Dictionary<Guid, List<Version>>();
		/// <summary>
		/// Key: The plugin name. Value: The information of the plugin.
		/// </summary>
		private readonly Dictionary<PlugInName, PlugInInformation> _plugInNameToPlugInInfo = new Dictionary<PlugInName, PlugInInformation>();

		#endregion plugin management members
		#region plugin component data management members

		/// <summary>
		/// Key: The guid of the plug in type. Value: The key is the owning component, the value is the type info. The owning component is either a plug in or an owning interface.
		/// </summary>
		private readonly Dictionary<Guid, Dictionary<string, TypeInformation>> _typeGuidToTypeInfos
			= new Dictionary<Guid, Dictionary<string, TypeInformation>>();
		/// <summary>
		/// Key: The type name of the interface. Value: The type info that supports the given interface.
		/// </summary>
		private readonly Dictionary<string, HashSet<TypeInformation>> _itfTypeNameToTypeInfos
			= new Dictionary<string, HashSet<TypeInformation>>();
		/// <summary>
		/// Key: The type name of the interface. Value: The name of the assembly that interface is defined in.
		/// </summary>
		private readonly Dictionary<string, string> _itfTypeNameToAssemblyName = new Dictionary<string, string>();

		#endregion plugin component data management members

		#endregion data members
	}
}
