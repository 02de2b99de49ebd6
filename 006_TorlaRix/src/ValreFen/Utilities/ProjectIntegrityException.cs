/*
 * Thrown when a project's stored checksum differs from the computed hash; the message formats a
 * resource string with the stream name each time it is read.
 */
namespace ValreFen.Utilities
{
  /// <summary>
  /// The internal checksum didn't match.
  /// </summary>
  internal class ProjectIntegrityException : ObjectManagerException
  {
    public ProjectIntegrityException(string stStreamName)
    {
      this._stStreamName = stStreamName;
    }

    public override string Message
    {
      get
      {
        return string.Format(Resources.ProjectIntegrityException, this._stStreamName);
      }
    }

    private readonly string _stStreamName;
  }
}
