using System;

namespace ValreFen.Utilities
{
  /// <summary>
  /// ObjectManagerException implementation
  /// </summary>
  public abstract class ObjectManagerException : ApplicationException
  {

    #region ctor
    /// <summary>
    /// Constructor.
    /// </summary>
    protected ObjectManagerException()
    { }

    #endregion ctor
  }
}
