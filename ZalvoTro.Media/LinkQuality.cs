namespace ZalvoTro.Media;

/// <summary>
/// One direction of a link, graded: <see cref="QualityGrade.Good"/> below 2 % loss and 20 ms
/// jitter, <see cref="QualityGrade.Poor"/> from 20 % loss or 100 ms jitter, Fair between.
/// </summary>
public readonly record struct LinkQuality(QualityGrade Grade, double LossPct, double JitterMs)
{
    public static LinkQuality Of(double lossPct, double jitterMs)
    {
        // The bounds fall on the worse side: exactly 2 % loss is Fair, exactly 20 % is Poor.
        var grade = lossPct >= 20 || jitterMs >= 100 ? QualityGrade.Poor
            : lossPct >= 2 || jitterMs >= 20 ? QualityGrade.Fair
            : QualityGrade.Good;
        return new LinkQuality(grade, lossPct, jitterMs);
    }

    /// <summary>The worse of two; the one present when only one is, and a clean Good link when neither is.</summary>
    public static LinkQuality? Worse(LinkQuality? a, LinkQuality? b)
    {
        // A Good value, not null, when both are missing.
        if (a is not { } x) return b ?? Of(0, 0);
        if (b is not { } y) return x;
        // The higher grade value is taken as the worse.
        if (x.Grade != y.Grade) return x.Grade > y.Grade ? x : y;
        // At the same grade the higher loss wins. Jitter is not compared, and a tie returns a.
        return x.LossPct >= y.LossPct ? x : y;
    }
}

/// <summary>
/// Receive-side quality from the jitter buffer's running totals, fed once a second: the loss
/// is what was concealed out of what was due in that second.
/// </summary>
public sealed class LinkQualityMeter
{
    private long _received, _concealed;

    /// <summary>The last second's quality; null before the first, or when nothing was due.</summary>
    public LinkQuality? Current { get; private set; }

    public void Add(long received, long concealed, double jitterMs)
    {
        // Running totals become this second's deltas: 48 received and 2 concealed give 2/50 = 4 %
        // loss, which is Fair.
        long got = received - _received, lost = concealed - _concealed;
        (_received, _concealed) = (received, concealed);
        Current = got + lost <= 0 ? null : LinkQuality.Of(100.0 * lost / (got + lost), jitterMs);
    }
}
