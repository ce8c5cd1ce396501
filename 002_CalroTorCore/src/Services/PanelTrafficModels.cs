/*
 * Traffic records that derive used, remaining and rate-weighted byte counts, clamping or returning
 * null instead of overflowing.
 */
namespace CalroTor.Core.Services;

public sealed record PanelTrafficQuota(long UploadedBytes, long DownloadedBytes, long LimitBytes)
{
    public long UsedBytes
    {
        get
        {
            // Sum clamps at long.MaxValue rather than wrapping negative.
            return this.UploadedBytes <= long.MaxValue - this.DownloadedBytes
                ? this.UploadedBytes + this.DownloadedBytes
                : long.MaxValue;
        }
    }

    public long RemainingBytes
    {
        get
        {
            // Never negative: used 150 against limit 100 gives 0.
            return this.LimitBytes - Math.Min(this.LimitBytes, this.UsedBytes);
        }
    }
}

public sealed record PanelTrafficRecord(
    DateTimeOffset RecordedAt,
    long UploadedBytes,
    long DownloadedBytes,
    decimal? ServerRate)
{
    public long? CountedBytes
    {
        get
        {
            if (this.ServerRate is not decimal rate)
            {
                return null;
            }

            try
            {
                // Decimal arithmetic avoids long overflow; floor drops fractions, e.g. 3 bytes at
                // rate 1.5 gives 4.
                decimal counted = decimal.Floor(((decimal)this.UploadedBytes + this.DownloadedBytes) * rate);
                // Negative results, as from a negative rate, also return null.
                return counted is >= 0 and <= long.MaxValue ? (long)counted : null;
            }
            catch (OverflowException)
            {
                return null;
            }
        }
    }
}
