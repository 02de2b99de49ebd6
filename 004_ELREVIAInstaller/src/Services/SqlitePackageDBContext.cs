/*
 * Reads an installation's local package database, a SQLite file, to list installed add-ons, their
 * references, localized texts and paths to package files, logs, license text and certificates.
 * Each public method checks that the database file exists, opens a short-lived second instance
 * through the private file-path constructor, runs queries on that instance's connection and
 * disposes it. The private instance probes the schema once when it opens, and its queries then
 * pick columns and joins to match. Read failures mostly end in an empty array, null or false, not
 * an exception.
 */
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ELREVIA.Installer.Services
{
	/// <summary>
	/// Has two roles: the public constructor makes an instance with no connection that only serves
	/// public calls, while private methods need an instance from the file-path constructor, whose
	/// open connection they query.
	/// </summary>
	public sealed class SqlitePackageDBContext : IPackageDBContext, System.IDisposable
	{
		/// <summary>
		/// Stays null on instances from the public constructor; Dispose sets it back to null.
		/// </summary>
		SqliteConnection _conn;
		/// <summary>
		/// Set only by the file-path constructor, so it is false on the public instance. It gates
		/// every query that touches PACKAGE_REFERENCES.
		/// </summary>
		readonly bool _usePackageReferences;
		/// <summary>
		/// Tells whether reference queries can join PACKAGE_REFERENCES_CONSTRAINTS for minimum and
		/// maximum versions.
		/// </summary>
		readonly bool _usePackageReferencesConstraints;
		readonly ICertificateService _certificateService;
		/// <summary>
		/// Each command made on the connection is recorded here so Dispose can release all of them
		/// before it closes the connection.
		/// </summary>
		readonly List<SqliteCommand> _commandsToDispose = new List<SqliteCommand>();

		public SqlitePackageDBContext(ICertificateService certificateService)
		{
			_certificateService = certificateService;
		}

		private SqlitePackageDBContext(string filePath, ICertificateService certificateService)
		{
			// The connection must be open before the schema probes below, because both run queries
			// on it.
			_conn = new SqliteConnection($"Data Source={filePath}");
			_conn.Open();
			_usePackageReferences = CheckPackageReferences();
			_usePackageReferencesConstraints = CheckPackageReferencesConstraints();
			_certificateService = certificateService;
		}

		bool CheckPackageReferencesConstraints()
		{
			var constraintsCommand = _conn.CreateCommand();
			_commandsToDispose.Add(constraintsCommand);
			constraintsCommand.CommandText = "SELECT Count(*) FROM sqlite_master WHERE type='table' AND name='PACKAGE_REFERENCES_CONSTRAINTS'";
			// SQLite returns Count(*) as a 64-bit integer, hence the cast to long.
			var num = (long)constraintsCommand.ExecuteScalar();
			return num > 0;
		}

		public AddOn[] GetAddOns(Installation installation)
		{
			// The null-conditional chain gives a null path when installation or its Info is
			// missing; File.Exists returns false for null, so the guard also covers that case.
			var packageDbPath = installation?.Info?.GetPackageDBPath();

			if (installation == null || !File.Exists(packageDbPath))
			{
				return System.Array.Empty<AddOn>();
			}

			return ReadPackageDb(installation, packageDbPath);
		}

		AddOn[] ReadPackageDb(Installation installation, string packageDbPath)
		{
			SqlitePackageDBContext res = null;

			try
			{
				// Opens its own connection to this specific database file.
				res = new SqlitePackageDBContext(packageDbPath, _certificateService);

				try
				{
					// GetAddOns is lazy, so ToArray makes the SQL run here, inside the try, while
					// res is still open. This first pass also asks for tags and language model
					// version.
					var addons = res.GetAddOns(installation.ProductId).ToArray();

					foreach (var addOn in addons)
					{
						addOn.References = res.GetReferencedAddOns(installation, addOn.LocalKey);
					}

					return addons;
				}
				catch
				{
					// Any failure in the full read, for example when PACKAGE_COMPATIBILITY_INFO
					// does not exist, falls back to the basic column set with no tags or language
					// model version.
					var addons = res.GetAddOns(installation.ProductId, false).ToArray();

					foreach (var addon in addons)
					{
						addon.References = res.GetReferencedAddOns(installation, addon.LocalKey);
					}
					return addons;

				}
			}
			catch
			{
				// Reached when opening the database or the fallback read also fails; the
				// installation is marked corrupt and no add-ons are reported.
				installation.CorruptionCause = Properties.Resources.PackageDbCorrupt;
				return System.Array.Empty<AddOn>();
			}
			finally
			{
				res?.Dispose();
			}
		}

		/// <summary>
		/// Returns true only if at least one add-on whose package metadata loads carries the tag
		/// "Prerelease".
		/// </summary>
		public bool GetTagsAndLmv(Installation installation, ILocalPackageHandler localPackageHandler)
		{
			var packageDbPath = installation?.Info?.GetPackageDBPath();

			if (!File.Exists(packageDbPath) || localPackageHandler == null)
			{
				return false;
			}

			bool prereleaseInstalled = false;

			var tmpres = new SqlitePackageDBContext(packageDbPath, _certificateService);
			try
			{
				// Lists add-ons without tags, because the tags are read from each package file's
				// metadata instead.
				foreach (var addOn in tmpres.GetAddOns(installation.ProductId, false))
				{
					try
					{
						// package_file holds a path relative to the installation's package file
						// storage directory.
						var fileStorage = tmpres.GetFileStorage(addOn.LocalKey);
						var filePath = Path.Combine(installation.Info.PackageFileStorageDirectory(), fileStorage);

						// Blocks on the async metadata read; a failure here skips just this add-on
						// through the empty catch below.
						using var repositoryDownload = localPackageHandler.GetMetadataDownloadFromFile(filePath).Result;
						addOn.Tags = localPackageHandler.GetTags(repositoryDownload);
						addOn.LanguageModelVersion = localPackageHandler.GetLanguageModelVersion(repositoryDownload);

						// This becomes true once any add-on that loads carries the prerelease
						// tag, and stays true.
						prereleaseInstalled |= addOn.Tags?.Contains("Prerelease") ?? false;
						// Copies the values onto the matching entry already in
						// installation.AddOns, matched by package id, so callers see the result
						// there.
						var addOnInInstalled = installation.AddOns.FirstOrDefault(r => r.Package.PackageIdEquals(addOn.Package));
						if (addOnInInstalled != null)
						{
							addOnInInstalled.Tags = addOn.Tags;
							addOnInInstalled.LanguageModelVersion = addOn.LanguageModelVersion;
						}
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
			finally
			{
				// Runs after the loop or after a failure, so the connection never outlives the
				// call.
				tmpres?.Dispose();
			}

			return prereleaseInstalled;
		}

		/// <summary>
		/// Returns the license HTML from the add-on's package file, or null when the database,
		/// handler or package file is missing or any step throws.
		/// </summary>
		public async Task<string> GetLicenseAgreement(Installation installation, long localKey, ILocalPackageHandler localPackageHandler)
		{
			var packageDbPath = installation?.Info?.GetPackageDBPath();

			if (!File.Exists(packageDbPath) || localPackageHandler == null)
			{
				return null;
			}

			SqlitePackageDBContext res = null;
			try
			{
				res = new SqlitePackageDBContext(packageDbPath, _certificateService);

				// localKey is the key column of package_installations.
				var fileStorage = res.GetFileStorage(localKey);
				var filePath = Path.Combine(installation.Info.PackageFileStorageDirectory(), fileStorage);

				if (!File.Exists(filePath))
				{
					return null;
				}

				using var repositoryDownload = await localPackageHandler.GetMetadataDownloadFromFile(filePath);
				return localPackageHandler.GetLicenseAgreementHtml(repositoryDownload);
			}
			catch
			{
				return null;
			}
			finally
			{
				res?.Dispose();
			}
		}

		/// <summary>
		/// Returns the full path of the add-on's log file, or null when it cannot be found.
		/// </summary>
		public string GetLogfile(Installation installation, long localKey)
		{
			var packageDbPath = installation?.Info?.GetPackageDBPath();

			if (!File.Exists(packageDbPath))
			{
				return null;
			}

			using var res = new SqlitePackageDBContext(packageDbPath, _certificateService);

			try
			{
				var logFileName = res.GetLogFileName(localKey);
				// A missing LOGS row makes the name empty; Path.Combine then returns the storage
				// directory itself, File.Exists is false for a directory, and the method returns
				// null.
				var logFilePath = Path.Combine(installation.Info.PackageFileStorageDirectory(), logFileName ?? string.Empty);

				return File.Exists(logFilePath) ? logFilePath : null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Like GetLicenseAgreement, but passes the package file to the handler, which extracts and
		/// checks its certificates. Any failure returns null.
		/// </summary>
		public async Task<CertificateInformation> GetCertificateInformation(Installation installation, System.Guid id, System.Version version, long localKey, ILocalPackageHandler localPackageHandler)
		{
			var packageDbPath = installation?.Info?.GetPackageDBPath();

			if (!File.Exists(packageDbPath) || localPackageHandler == null)
			{
				return null;
			}

			SqlitePackageDBContext res = null;
			try
			{
				res = new SqlitePackageDBContext(packageDbPath, _certificateService);

				var fileStorage = res.GetFileStorage(localKey);
				var filePath = Path.Combine(installation.Info.PackageFileStorageDirectory(), fileStorage);

				if (!File.Exists(filePath))
				{
					return null;
				}

				using var repositoryDownload = await localPackageHandler.GetMetadataDownloadFromFile(filePath);
				// Passes the certificate service held by the temporary instance, which the
				// constructor copied from this one.
				return localPackageHandler.ExtractAndVerifyCertificates(id, version, filePath, repositoryDownload, res._certificateService);
			}
			catch
			{
				return null;
			}
			finally
			{
				res?.Dispose();
			}
		}

		public PackageReference[] GetReferencedAddOns(Installation installation, long localKey)
		{
			var packageDbPath = installation?.Info?.GetPackageDBPath();

			if (installation == null || !File.Exists(packageDbPath))
			{
				return System.Array.Empty<PackageReference>();
			}

			// The private overload is lazy; ToArray reads every row before the using declaration
			// disposes res.
			using var res = new SqlitePackageDBContext(packageDbPath, _certificateService);
			return res.GetReferencedAddOns(localKey).ToArray();
		}

		/// <summary>
		/// Lists installed packages that reference the package with this Guid or string id; each
		/// pair's bool is whether that reference is optional.
		/// </summary>
		public KeyValuePair<PackageInfo, bool>[] GetReferencingAddOns(Installation installation, System.Guid id, string id2)
		{
			var packageDbPath = installation?.Info?.GetPackageDBPath();

			if (installation == null || !File.Exists(packageDbPath))
			{
				return System.Array.Empty<KeyValuePair<PackageInfo, bool>>();
			}

			using var res = new SqlitePackageDBContext(packageDbPath, _certificateService);
			return res.GetReferencingAddOns(id, id2).ToArray();
		}

		/// <summary>
		/// Returns "" when there is no info or database file, and null when no
		/// package_installations row matches localKey.
		/// </summary>
		public string GetFileStorageLocation(IInstallationInfo info, long localKey)
		{
			var packageDbPath = info?.GetPackageDBPath();

			if (info == null || !System.IO.File.Exists(packageDbPath))
			{
				return "";
			}

			using var res = new SqlitePackageDBContext(packageDbPath, _certificateService);
			return res.GetFileStorage(localKey);
		}

		/// <summary>
		/// Commands go first, then the connection. ClearPool drops pooled connections for this
		/// connection string, so no pooled handle stays open on the database file.
		/// </summary>
		public void Dispose()
		{
			foreach (var item in _commandsToDispose)
			{
				item.Dispose();
			}
			_commandsToDispose.Clear();

			if (_conn != null)
			{
				_conn.Close();
				_conn.Dispose();
				SqliteConnection.ClearPool(_conn);
			}
			_conn = null;
		}

		/// <summary>
		/// Returns the package_file value for a package_installations key, or null when no row
		/// matches.
		/// </summary>
		string GetFileStorage(long id)
		{
			var command = _conn.CreateCommand();
			_commandsToDispose.Add(command);
			command.CommandText = "SELECT package_file FROM package_installations WHERE key = @id";
			command.Parameters.AddWithValue("@id", id);
			return command.ExecuteScalar()?.ToString();
		}

		/// <summary>
		/// Returns the log file name recorded for a package installation key, or null when there is
		/// none.
		/// </summary>
		string GetLogFileName(long id)
		{
			var command = _conn.CreateCommand();
			_commandsToDispose.Add(command);
			command.CommandText = "SELECT log_file FROM LOGS WHERE package_installation_key = @id";
			command.Parameters.AddWithValue("@id", id);
			return command.ExecuteScalar()?.ToString();
		}

		/// <summary>
		/// Builds the add-on query from the schema probes and the withTagsAndLMV flag; rows are
		/// read lazily as the caller enumerates.
		/// </summary>
		IEnumerable<AddOn> GetAddOns(IProductId productId, bool withTagsAndLMV = true)
		{
			var command = _conn.CreateCommand();
			_commandsToDispose.Add(command);
			// The string id column is only selected when the PACKAGE_REFERENCES table exists.
			string referencesMatches = _usePackageReferences ? ", pi.cached_string_id as Id2 " : "";

			// Index of the string id column, which is always selected last. Columns 0 to 9 are
			// fixed, so it sits at 10, or at 12 when Tags (10) and LanguageModelVersion (11) come
			// first.
			int lastIndex = 10;
			string tagAdditionalMatches = "";
			string additionalJoin = "";
			string tagLMVMatches = "";
			if (withTagsAndLMV)
			{
				tagLMVMatches = ", ci.languagemodelversion as LanguageModelVersion";
				additionalJoin = "left outer join PACKAGE_COMPATIBILITY_INFO ci on ci.key = pi.key";
				tagAdditionalMatches = ", ci.Tags as Tags";
				lastIndex = 12;
			}
			command.CommandText = $"""

                    select 
                        pi.key as Key, 
                        pi.cached_id as Id, 
                        pi.cached_version as Version,
                        l_name.text as Name, 
                        l_vendor.text as Vendor,
                        l_copyright.text as Copyright,
                        l_description.text as Description,
                        pi.cached_required_installer_version as RequiredInstallerVersion,
                        pi.timestamp as Timestamp,
                        hi.hide_in_ui as HideInUI
                        {tagAdditionalMatches}
                        {tagLMVMatches}
                        {referencesMatches}
                    from package_installations as pi
                    left outer join STRINGS l_name on l_name.key = pi.cached_name
                    left outer join STRINGS l_vendor on l_vendor.key = pi.cached_vendor
                    left outer join STRINGS l_copyright on l_copyright.key = pi.cached_copyright
                    left outer join STRINGS l_description on l_description.key = pi.cached_description
                    left outer join PACKAGE_HIDE hi on hi.key = pi.key
                    {additionalJoin}
                    """;
			// The reader stays open until enumeration finishes or the caller stops iterating.
			using var reader = command.ExecuteReader();

			while (reader.Read())
			{
				var addon = CreateAddOn(productId, withTagsAndLMV, reader, lastIndex);
				if (addon != null)
					yield return addon;
			}
		}

		/// <summary>
		/// Maps one row by column position, so the indices must follow the SELECT order in
		/// GetAddOns.
		/// </summary>
		AddOn CreateAddOn(IProductId productId, bool withTagsAndLMV, SqliteDataReader reader, int lastIndex)
		{
			var key = reader.GetInt64(0);
			// A null cached_id gives a null Guid, so the add-on may be identified only by its
			// string id.
			var id = reader.IsDBNull(1) ? null : (System.Guid?)new System.Guid(reader.GetString(1));
			var version = new SemanticVersion(reader.GetString(2));
			// Reads the string id only when that column was selected; lastIndex says where it
			// sits.
			var id2 = _usePackageReferences && !(reader.IsDBNull(lastIndex)) ? reader.GetString(lastIndex) : null;

			var addon = ELREVIA.Installer.Models.AddOn.CreateEmpty(id, id2, version, null);
			addon.LocalKey = key;

			addon.Name = reader.GetString(3);
			addon.Vendor = reader.GetString(4);
			addon.Copyright = reader.GetString(5);
			addon.Description = reader.GetString(6);
			addon.Timestamp = reader.GetString(8);
			// hide_in_ui is read as text, for example "True"; a value that does not parse leaves
			// HideInUI as it was.
			if (bool.TryParse(reader.GetString(9), out bool hideInUI))
			{
				addon.HideInUI = hideInUI;
			}

			// The flag depends on the product's bitness, not on anything stored for the add-on.
			addon.Is64BitCompatible = productId.Bit == 64;

			if (withTagsAndLMV)
			{
				// Tags are stored as one string split on line breaks or semicolons, e.g.
				// "Prerelease;Beta" gives ["Prerelease", "Beta"].
				var tags = reader.GetString(10).Split(new[] { System.Environment.NewLine, ";" }, System.StringSplitOptions.RemoveEmptyEntries)
					.Where(r => r.Length > 0);
				addon.Tags = tags.ToList();

				var lmv = reader.GetString(11);
				// An empty value leaves LanguageModelVersion null.
				addon.LanguageModelVersion = string.IsNullOrEmpty(lmv) ? null : new SemanticVersion(lmv);
			}

			// RequiredInstallerVersion is set only when the stored text parses as a semantic
			// version.
			if (SemanticVersion.TryParse(reader.GetString(7), out SemanticVersion requiredInstallerVersion))
			{
				addon.RequiredInstallerVersion = requiredInstallerVersion;
			}

			return addon;
		}

		/// <summary>
		/// Replaces the display texts of each add-on in installation.AddOns with texts for the
		/// current UI culture, keyed by LocalKey.
		/// </summary>
		public void GetLocalization(Installation installation)
		{
			var packageDbPath = installation?.Info?.GetPackageDBPath();

			if (installation == null || !File.Exists(packageDbPath) || installation.AddOns.Count == 0)
			{
				return;
			}

			using (var res = new SqlitePackageDBContext(packageDbPath, _certificateService))
			{
				foreach (var addon in installation.AddOns)
				{
					// Tries the full culture name first, e.g. "de-DE".
					var localization = res.GetLocalizedStringsForAddon(addon.LocalKey, Thread.CurrentThread.CurrentUICulture.ToString(), out bool found);

					if (found)
					{
						addon.Name = localization.Value["Name"];
						addon.Vendor = localization.Value["Vendor"];
						addon.Copyright = localization.Value["Copyright"];
						addon.Description = localization.Value["Description"];
					}
					else
					{
						// Falls back to the two-letter language, e.g. "de". The result is applied
						// even if nothing is localized for it, and then the base texts from
						// STRINGS fill in.
						localization = res.GetLocalizedStringsForAddon(addon.LocalKey, Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName, out bool foundNeutral);
						addon.Name = localization.Value["Name"];
						addon.Vendor = localization.Value["Vendor"];
						addon.Copyright = localization.Value["Copyright"];
						addon.Description = localization.Value["Description"];
					}
				}
			}
		}


		KeyValuePair<long, Dictionary<string, string>> GetLocalizedStringsForAddon(long id, string culture, out bool found)
		{
			found = false;
			var command = _conn.CreateCommand();
			_commandsToDispose.Add(command);
			var retVal = new KeyValuePair<long, Dictionary<string, string>>();
			// Each pair of columns holds the base text from STRINGS and the localized text for
			// @culture; odd indices are base texts and even indices above zero are their localized
			// texts.
			command.CommandText = @"
            select 
                    pi.key as Key, 
                    l_description.text as Description,
                    localized_description.text as LDescription,
					l_vendor.text as Vendor,
					localized_vendor.text as LVendor,
					l_copyright.text as Copyright,
					localized_copyright.text as LCopyright,
					l_name.text as Name,
					localized_name.text as LName
                    from package_installations as pi
                        left outer join STRINGS l_description on l_description.key = pi.cached_description
						left outer join STRINGS l_vendor on l_vendor.key = pi.cached_vendor
						left outer join STRINGS l_copyright on l_copyright.key = pi.cached_copyright
						left outer join STRINGS l_name on l_name.key = pi.cached_name
                        left outer join LOCALIZED_STRINGS localized_description on localized_description.key = (SELECT key FROM LOCALIZED_STRINGS WHERE string_key = (SELECT string_key FROM LOCALIZED_STRINGS WHERE string_key = pi.cached_description) AND culture = @culture)
            left outer join LOCALIZED_STRINGS localized_vendor on localized_vendor.key = (SELECT key FROM LOCALIZED_STRINGS WHERE string_key = (SELECT string_key FROM LOCALIZED_STRINGS WHERE string_key = pi.cached_vendor) AND culture = @culture)
            left outer join LOCALIZED_STRINGS localized_copyright on localized_copyright.key = (SELECT key FROM LOCALIZED_STRINGS WHERE string_key = (SELECT string_key FROM LOCALIZED_STRINGS WHERE string_key = pi.cached_copyright) AND culture = @culture)
            left outer join LOCALIZED_STRINGS localized_name on localized_name.key = (SELECT key FROM LOCALIZED_STRINGS WHERE string_key = (SELECT string_key FROM LOCALIZED_STRINGS WHERE string_key = pi.cached_name) AND culture = @culture)
            where pi.key = @id";
			command.Parameters.AddWithValue("@culture", culture);
			command.Parameters.AddWithValue("@id", id);
			using (var reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					// Each field starts from its base text and is overwritten only when its
					// localized column is not null, so a partial translation mixes both.
					var foundCount = 0;
					var description = reader.GetString(1);
					var vendor = reader.GetString(3);
					var copyright = reader.GetString(5);
					var name = reader.GetString(7);

					if (!reader.IsDBNull(2))
					{
						description = reader.GetString(2);
						foundCount++;
					}
					if (!reader.IsDBNull(4))
					{
						vendor = reader.GetString(4);
						foundCount++;
					}
					if (!reader.IsDBNull(6))
					{
						copyright = reader.GetString(6);
						foundCount++;
					}
					if (!reader.IsDBNull(8))
					{
						name = reader.GetString(8);
						foundCount++;
					}
					if (foundCount > 0)
					{
						found = true;
					}

					retVal = new KeyValuePair<long, Dictionary<string, string>>(reader.GetInt64(0), new Dictionary<string, string>() { { "Description", description }, { "Vendor", vendor }, { "Copyright", copyright }, { "Name", name } });
				}
			}
			return retVal;
		}

		/// <summary>
		/// Gives nothing when the database has no PACKAGE_REFERENCES table.
		/// </summary>
		IEnumerable<KeyValuePair<PackageInfo, bool>> GetReferencingAddOns(System.Guid id, string id2)
		{
			if (!_usePackageReferences)
			{
				yield break;
			}

			// The string id is only matched when one is given; the Guid is always compared in its
			// string form.
			string id2match = string.IsNullOrEmpty(id2) ? "" : " OR referenced_package_string_id == @id2";
			string idMatch = "WHERE referenced_package_string_id == @id1" + id2match;

			var command = _conn.CreateCommand();
			_commandsToDispose.Add(command);
			command.CommandText = $@"
                SELECT 
	                reference_optional as optional,
	                install.cached_id as id,
	                install.cached_version as version,
	                install.cached_string_id as name,
                    const.reference_minimum_version as minver,
					const.reference_maximum_version as maxver,
					install.cached_name as cachedNameId
	                FROM PACKAGE_REFERENCES as refs
		            join PACKAGE_INSTALLATIONS install on install.key == refs.referencing_package_key
	                join PACKAGE_REFERENCES_CONSTRAINTS const on const.referencing_package_reference_key == refs.key
	                {idMatch}";
			// Both parameters are added, even when the query does not use @id2.
			command.Parameters.AddWithValue("@id1", id.ToString());
			command.Parameters.AddWithValue("@id2", id2);

			bool table_PACKAGE_REFERENCES_CONSTRAINTS_Exists = true;
			DbDataReader reader;
			try
			{
				reader = command.ExecuteReader();
			}
			catch (SqliteException e)
			{
				// A SQLite error that names PACKAGE_REFERENCES_CONSTRAINTS means the table is
				// missing, so the query runs again without the version limits. Any other error is
				// rethrown.
				if (e.Message.Contains("PACKAGE_REFERENCES_CONSTRAINTS", System.StringComparison.InvariantCultureIgnoreCase))
				{
					command.CommandText = $@"
                SELECT 
	                reference_optional as optional,
	                install.cached_id as id,
	                install.cached_version as version,
	                install.cached_string_id as name,
	                install.cached_name as cachedNameId

	                FROM PACKAGE_REFERENCES as refs
		                join PACKAGE_INSTALLATIONS install on install.key == refs.referencing_package_key
	                {idMatch}";
					reader = command.ExecuteReader();
					table_PACKAGE_REFERENCES_CONSTRAINTS_Exists = false;
				}
				else
				{
					throw;
				}
			}

			while (reader.Read())
			{
				var optional = reader.GetBoolean(0);
				var pkg_id = reader.GetString(1);
				var pkg_version = reader.GetString(2);
				var pkg_id2 = reader.GetString(3);
				string pkg_name = null;
				try
				{
					// cachedNameId is the last column, at 6 with the constraints columns and at 4
					// without them.
					var index = table_PACKAGE_REFERENCES_CONSTRAINTS_Exists ? 6 : 4;
					var pkg_nameKey = reader.GetInt32(index);

					// The name is a key into STRINGS and needs a second query; any failure leaves
					// pkg_name null.
					var packageNameCommand = _conn.CreateCommand();
					_commandsToDispose.Add(packageNameCommand);
					packageNameCommand.CommandText = @"SELECT text FROM STRINGS where key == @packageNameKey";
					packageNameCommand.Parameters.AddWithValue("@packageNameKey", pkg_nameKey);
					var sqliteReader = packageNameCommand.ExecuteReader();
					sqliteReader.Read();
					pkg_name = sqliteReader.GetString(0);
				}
				catch
				{

				}

				if (table_PACKAGE_REFERENCES_CONSTRAINTS_Exists)
				{
					var min = reader.GetString(4);
					var max = reader.GetString(5);
					// A limit that does not parse leaves that side of the constraint null.
					SemanticVersion.TryParse(min, out var minVersion);
					SemanticVersion.TryParse(max, out var maxVersion);
					var packageKey = new PackageKey { Id = new System.Guid(pkg_id), Id2 = pkg_id2 };
					yield return new KeyValuePair<PackageInfo, bool>(new PackageInfo(packageKey, new SemanticVersion(pkg_version), pkg_name, false) { VersionConstraint = new PackageReference { MaximumVersion = maxVersion, MinimumVersion = minVersion } }, optional);
				}
				else
				{
					yield return new KeyValuePair<PackageInfo, bool>(new PackageInfo(new PackageKey { Id = new System.Guid(pkg_id), Id2 = pkg_id2 }, new SemanticVersion(pkg_version), pkg_name, false), optional);
				}

			}
			reader.Dispose();
		}

		/// <summary>
		/// Yields the references declared by one installed add-on, matched to installed packages by
		/// string id.
		/// </summary>
		IEnumerable<PackageReference> GetReferencedAddOns(long key)
		{
			if (!_usePackageReferences)
			{
				yield break;
			}

			var command = _conn.CreateCommand();
			_commandsToDispose.Add(command);

			// Adds the minimum and maximum version columns at indices 5 and 6 when the constraints
			// table exists.
			if (_usePackageReferencesConstraints)
			{
				command.CommandText = $"""

                            select 
                                pi.cached_id as Id,
                                pi.cached_string_id as Id2,
                                pi.cached_version as Version,
                                ref.reference_optional as Optional,
                                l_name.text as Name,
                                constraints.reference_minimum_version as minimumVersion,
                                constraints.reference_maximum_version as maximumVersion
                            from package_installations as piSource
                            join PACKAGE_REFERENCES ref on ref.referencing_package_key = piSource.key
                            join PACKAGE_REFERENCES_CONSTRAINTS constraints on ref.key = constraints.referencing_package_reference_key
                            join PACKAGE_INSTALLATIONS pi on pi.cached_string_id = ref.referenced_package_string_id
                            left outer join STRINGS l_name on l_name.key = pi.cached_name
                            where piSource.key == $key
                            """;
			}
			else
			{
				command.CommandText = $"""

                            select 
                                pi.cached_id as Id,
                                pi.cached_string_id as Id2,
                                pi.cached_version as Version,
                                ref.reference_optional as Optional,
                                l_name.text as Name
                            from package_installations as piSource
                            join PACKAGE_REFERENCES ref on ref.referencing_package_key = piSource.key
                            join PACKAGE_INSTALLATIONS pi on pi.cached_string_id = ref.referenced_package_string_id
                            left outer join STRINGS l_name on l_name.key = pi.cached_name
                            where piSource.key == $key
                            """;
			}

			// The plain name "key" fills the $key placeholder in the query.
			command.Parameters.AddWithValue("key", key);

			using var reader = command.ExecuteReader();

			while (reader.Read())
			{
				var pkgReference = GetPackageReference(reader);
				if (pkgReference != null)
					yield return pkgReference;
			}
		}

		/// <summary>
		/// Returns null to drop a reference whose installed version is outside its declared range.
		/// </summary>
		PackageReference GetPackageReference(SqliteDataReader reader)
		{
			var id = reader.IsDBNull(0) ? null : (System.Guid?)new System.Guid(reader.GetString(0));
			var id2 = reader.IsDBNull(1) ? null : reader.GetString(1);
			var version = reader.IsDBNull(2) ? null : new SemanticVersion(reader.GetString(2));
			// Optional only for a non-null, non-zero value.
			var optional = (!reader.IsDBNull(3) && reader.GetInt64(3) != 0);
			// Without constraints, both limits equal the installed version.
			var min = version;
			var max = version;

			if (_usePackageReferencesConstraints)
			{
				try
				{
					// If parsing fails, the limits keep whatever was set before the failure; with
					// min set and max not, max stays the installed version.
					min = new SemanticVersion(reader.GetString(5));
					max = new SemanticVersion(reader.GetString(6));

					// E.g. installed 2.1.0 with a range of 1.0.0 to 2.0.0 exceeds the maximum, so
					// the reference is left out.
					if (version < min || version > max)
					{
						return null;
					}
				}
				catch { }
			}

			return new PackageReference
			{
				Key = new PackageKey { Id = id, Id2 = id2 },
				MinimumVersion = min,
				MaximumVersion = max,
				Optional = optional
			};
		}

		/// <summary>
		/// Asks sqlite_master whether a table named PACKAGE_REFERENCES exists.
		/// </summary>
		bool CheckPackageReferences()
		{
			var checkReferencesCommand = _conn.CreateCommand();
			_commandsToDispose.Add(checkReferencesCommand);

			checkReferencesCommand.CommandText = @"SELECT Count(*) FROM sqlite_master WHERE type='table' AND name='PACKAGE_REFERENCES'";
			var referencesCount = (long)checkReferencesCommand.ExecuteScalar();

			return referencesCount > 0;
		}
	}
}
