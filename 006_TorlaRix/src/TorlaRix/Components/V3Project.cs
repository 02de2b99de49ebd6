/*
 * Opens a project archive from a caller's stream and reads auxiliary entries out of it. Load looks
 * at the first 16 bytes to choose a path. Three markers leave no archive. The checksum marker goes
 * through an integrity check. Any other content is buffered and opened directly as a zip. Load
 * must run before the getters, which find entries by lowercased name and return null or an empty
 * result when there is no archive, no matching entry, or deserialization fails. Dispose releases
 * the archive and, unless leaveOpen was set, the source stream.
 */
using TorlaRix.Utilities;
using ValreFen.Utilities;
using ValreFen.Utilities.BinaryArchive;
using ValreFen.Utilities.Components;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace TorlaRix.Components
{
  /// <summary>
  ///   Reads a project file archive.
  /// </summary>
  public class V3Project : IDisposable
  {
    #region Fields

    private const string EXT_AUXILIARY = "auxiliary";
    private const string MISSING_TYPES_INFORMATION = "missingtypeinformation";
    private const string PROJECT_INSPECTION_DATA = "projectinspectiondata";

    /// <summary>
    /// Each marker is the 16-byte form of a GUID, compared against the stream's leading bytes in
    /// Load.
    /// </summary>
    private readonly static byte[] CHECKSUM_MAGIC = new Guid("{33ED8923-BD14-4B93-8DA9-5D9108C53235}").ToByteArray();
    private readonly static byte[] ENCRYPTION_MAGIC = new Guid("{00A80513-758B-4e0b-9EDE-5AA029530F3A}").ToByteArray();
    private readonly static byte[] DONGLE_MAGIC = new Guid("{A18D0139-2E39-4019-9AF6-5202425B6D87}").ToByteArray();
    private readonly static byte[] CERT_ENCRYPTION_MAGIC = new Guid("{101AA415-9A03-4F2D-8A39-5E1303921998}").ToByteArray();
    #endregion

    #region Constructors

    /// <summary>
    /// Nothing is read here; leaveOpen decides whether Dispose also closes the stream.
    /// </summary>
    public V3Project(Stream projectFileStream, bool leaveOpen)
    {
      _projectFileStream = projectFileStream;
      _leaveOpen = leaveOpen;
    }
    #endregion

    #region public members

    public void Load()
    {
      // -- Read the magic
      var origPos = _projectFileStream.Position;
      var magicBytes = new byte[ENCRYPTION_MAGIC.Length];
      _projectFileStream.Read(magicBytes, 0, magicBytes.Length);
      // Rewinding lets the chosen loader read from the original position, marker included.
      _projectFileStream.Position = origPos;

      if (ArrayHelper.Equals(magicBytes, ENCRYPTION_MAGIC) ||
          ArrayHelper.Equals(magicBytes, DONGLE_MAGIC) ||
          ArrayHelper.Equals(magicBytes, CERT_ENCRYPTION_MAGIC))
      {
        // No archive is kept for these markers, so GetProjectInspectionData and GetProfile7 return
        // null and GetMissingTypes returns an empty sequence.
        _archive = null;
        return;
      }

      if (ArrayHelper.Equals(magicBytes, CHECKSUM_MAGIC))
      {
        LoadWithIntegrityCheck(_projectFileStream, "Projectstream");
        return;
      }
      LoadWithoutEncryption(_projectFileStream, "Projectstream");
    }

    public ProjectInspectionData GetProjectInspectionData()
    {
      // Lowercased, giving "projectinspectiondata.auxiliary"; entry names are lowercased too
      // before comparing.
      string projectInspectionDataName = (PROJECT_INSPECTION_DATA + "." + EXT_AUXILIARY).ToLowerInvariant();

      // The Any check matters because the private overload uses First, which throws when nothing
      // matches.
      if (_archive != null && _archive.Entries.Any(entry => entry.Name.ToLowerInvariant().Equals(projectInspectionDataName)))
        return GetProjectInspectionData(projectInspectionDataName);

      return null;
    }

    /// <summary>
    /// Gets the missing types.
    /// </summary>
    /// <returns></returns>
    public IEnumerable<MissingTypeInformation2> GetMissingTypes()
    {
      string missingTypesFileName = (MISSING_TYPES_INFORMATION + "." + EXT_AUXILIARY).ToLowerInvariant();

      if (_archive != null && _archive.Entries.Any(entry => entry.Name.ToLowerInvariant().Equals(missingTypesFileName)))
        return GetMissingTypesFromAuxStream<MissingTypeInformation2ListFormatter, MissingTypeInformation2>(missingTypesFileName);

      return Enumerable.Empty<MissingTypeInformation2>();
    }

    public string GetProfile7()
    {
      if (_archive != null)
      {
        // The entry name is lowercased and the comparison also ignores case.
        var profile7Entry = _archive.Entries.FirstOrDefault(entry => entry.Name.ToLowerInvariant().Equals("profile7." + EXT_AUXILIARY, StringComparison.InvariantCultureIgnoreCase));
        if (profile7Entry != null)
        {
          using (var stream = profile7Entry.Open())
          {
            var archiveReader = new BinaryArchiveReader();
            return archiveReader.GetProfile7(stream);
          }
        }
      }
      return null;
    }

    #endregion

    #region internal members

    private void LoadWithIntegrityCheck(Stream stream, string streamName)
    {
      using (var unencryptedStream = new ChunkedMemoryStream())
      {
          var securityManager = new SecurityManager();
          // LoadChecksumStream fills unencryptedStream with the content and returns the stored
          // checksum that is checked below.
          var checksum = securityManager.LoadChecksumStream(CHECKSUM_MAGIC, stream, unencryptedStream);

          unencryptedStream.Position = 0;
          // LoadWithoutEncryption copies into its own buffer, so this stream can be rewound and
          // hashed afterwards; _archive is already assigned if the check then throws.
          LoadWithoutEncryption(unencryptedStream, streamName);

          // -- Verify checksum
          using (var sha = SHA256.Create())
          {
              unencryptedStream.Position = 0;
              // SHA-256 over the whole decoded content from position 0, compared byte by byte with
              // the stored checksum.
              var hash = sha.ComputeHash(unencryptedStream);
              if (!ArrayHelper.Equals(checksum, hash))
                  throw new ProjectIntegrityException(streamName);
          }
      }
    }

    private void LoadWithoutEncryption(Stream stream, string streamName)
    {
      if (stream == null)
      {
        throw new ArgumentNullException("stream");
      }

      if (streamName == null)
      {
        throw new ArgumentNullException("streamName");
      }

      // The in-memory copy, rewound to 0, gives ZipArchive a seekable stream whatever the source
      // stream supports.
      ChunkedMemoryStream archiveStream = new ChunkedMemoryStream();
      CopyStream(stream, archiveStream);
      archiveStream.Position = 0;

      try
      {
        _archive = new ZipArchive(archiveStream);
      }
      catch (InvalidDataException)
      {
        // A malformed zip surfaces as IOException carrying a resource message instead of
        // InvalidDataException.
        throw new IOException(Resources.ZipFileCorrupted);
      }
    }

    private static void CopyStream(Stream sourceStream, Stream destStream)
    {
      sourceStream.CopyTo(destStream);
    }

    /// <summary>
    /// TFormatter needs a parameterless constructor, and its output must cast to
    /// IList&lt;TResult&gt;; any exception, a failed cast included, yields an empty list.
    /// </summary>
    private IList<TResult> GetMissingTypesFromAuxStream<TFormatter, TResult>(string auxiliaryName)
        where TFormatter : IFormatter, new()
    {
      var entry = _archive.Entries.First(entry => entry.Name.ToLowerInvariant().Equals(auxiliaryName));

      try
      {
        using (var stream = entry.Open())
        {
          var reader = new TFormatter();
          return (IList<TResult>)reader.Deserialize(stream);
        }
      }
      catch
      {
        return new List<TResult>();
      }
    }

    /// <summary>
    /// Deserializes the entry as XML; any exception yields null, matching the public overload's
    /// result for a missing entry.
    /// </summary>
    private ProjectInspectionData GetProjectInspectionData(string auxiliaryName)
    {
      var entry = _archive.Entries.First(entry => entry.Name.ToLowerInvariant().Equals(auxiliaryName));

      try
      {
        using (var stream = entry.Open())
        {
          var xmlFormatter = new XmlSerializer(typeof(ProjectInspectionData));
          return (ProjectInspectionData)xmlFormatter.Deserialize(stream);
        }
      }
      catch
      {
        return null;
      }
    }

    #endregion

    #region IDisposable

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      // Repeated calls do nothing, and a call with disposing false releases nothing.
      if (!disposing || isDisposed)
        return;

      _archive?.Dispose();

      if (!_leaveOpen)
        _projectFileStream?.Dispose();

      isDisposed = true;
    }

    #endregion

    private abstract class ArrayHelper
    {
      /// <summary>
      /// Compares element by element with object.Equals, so boxed bytes compare by value. Two nulls
      /// are equal and one null is not. {1,2} against {1,2} is true; {1,2} against {1,2,3} is false
      /// on length.
      /// </summary>
      public static bool Equals(Array array1, Array array2)
      {
        if (array1 == null)
        {
          return (array2 == null);
        }

        if (array2 == null)
        {
          return (array1 == null);
        }

        if (array1.Length == array2.Length)
        {
          for (int i = 0; i < array1.Length; i++)
          {
            Object objA = array1.GetValue(i);
            Object objB = array2.GetValue(i);
            if (!object.Equals(objA, objB))
            {
              return false;
            }
          }
          return true;
        }

        return false;
      }
    }

    /// <summary>
    /// Null until Load builds an archive, and stays null for the three markers that skip loading.
    /// </summary>
    private ZipArchive _archive;
    private readonly Stream _projectFileStream;
    private readonly bool _leaveOpen;
    private bool isDisposed;

  }
}
