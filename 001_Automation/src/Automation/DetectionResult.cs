/*
 * Immutable value holding one bar reading: a fill percentage, whether the bar begins near the
 * region's left edge, and whether its coloured columns are solid rather than scattered. Equality,
 * hashing and the text form cover all three fields, so two readings compare equal only when every
 * field matches. That lets callers detect when a reading has changed between frames.
 */
using System;

namespace Automation;

public readonly struct DetectionResult : IEquatable<DetectionResult>
{
    private readonly int percent;
    private readonly bool startsNearEdge;
    private readonly bool isDense;

    /// <summary>
    /// isDense defaults to false, so the two-argument form is used for empty or failed readings.
    /// </summary>
    public DetectionResult(int percent, bool startsNearEdge, bool isDense = false)
    {
        this.percent = percent;
        this.startsNearEdge = startsNearEdge;
        this.isDense = isDense;
    }

    public int GetPercent() => this.percent;

    public bool GetStartsNearEdge() => this.startsNearEdge;

    public bool GetIsDense() => this.isDense;

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(Messages.Strings.fK());
        builder.Append(Messages.Strings.FW());
        // PrintMembers always returns true, so a space always precedes the closing brace.
        if (this.PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append(Messages.Strings.fk());
        builder.Append(this.GetPercent());
        builder.Append(Messages.Strings.fL());
        builder.Append(this.GetStartsNearEdge());
        builder.Append(Messages.Strings.fl());
        builder.Append(this.GetIsDense());
        return true;
    }

    public static bool operator !=(DetectionResult left, DetectionResult right) => !(left == right);
    public static bool operator ==(DetectionResult left, DetectionResult right) => left.Equals(right);

    public override int GetHashCode()
    {
        // Folds each field's default hash into a running value by multiplying it by a fixed
        // constant and adding the next field's hash, so the field order affects the result.
        return (((System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.percent) * -1521134295) + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.startsNearEdge)) * -1521134295) + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.isDense);
    }

    public override bool Equals(object? obj)
    {
        // Null or any other boxed type yields false; a boxed DetectionResult is compared field by
        // field.
        return obj is DetectionResult other && this.Equals(other);
    }

    public bool Equals(DetectionResult other)
    {
        return System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.percent, other.percent)
            && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this.startsNearEdge, other.startsNearEdge)
            && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this.isDense, other.isDense);
    }

    /// <summary>
    /// Supports positional unpacking such as var (p, edge, dense) = result.
    /// </summary>
    public void Deconstruct(out int percent, out bool startsNearEdge, out bool isDense)
    {
        percent = this.GetPercent();
        startsNearEdge = this.GetStartsNearEdge();
        isDense = this.GetIsDense();
    }
}
