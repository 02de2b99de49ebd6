namespace Deployment.Repository;

public enum RepositoryProgressUnit
{
    Bytes,
    Items,
}

/// <summary>
/// Progress of a download or a batch: received so far of total (null when the total is not known).
/// </summary>
public class RepositoryProgressInfo
{
    public RepositoryProgressInfo(long received, long? total, RepositoryProgressUnit unit)
    {
        Received = received;
        Total = total;
        Unit = unit;
    }

    public long Received { get; }

    public long? Total { get; }

    public RepositoryProgressUnit Unit { get; }
}
