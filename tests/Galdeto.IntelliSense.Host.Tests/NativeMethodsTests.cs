using Galdeto.IntelliSense.Host;

namespace Galdeto.IntelliSense.Host.Tests;

public sealed class NativeMethodsTests
{
    [Theory]
    [InlineData(2, 5, 5, true)]
    [InlineData(-1, 3, 5, false)]
    [InlineData(4, 3, 5, false)]
    [InlineData(2, 6, 5, false)]
    public void EditSelectionMustFitTheText(int start, int end, int length, bool valid)
    {
        var selection = NativeMethods.SelectionFromEditRange(start, end, length);

        Assert.Equal(valid ? (start, end) : null, selection);
    }

    [Theory]
    [InlineData("Hello world", 11, 11, (int)NativeEditReplacementStatus.Applied, 11)]
    [InlineData("Hello world", 5, 5, (int)NativeEditReplacementStatus.AttemptedUnverified, 5)]
    [InlineData("Hello wo", 8, 8, (int)NativeEditReplacementStatus.AttemptedUnverified, 8)]
    [InlineData("Hello wor", 7, 9, (int)NativeEditReplacementStatus.Transformed, -1)]
    [InlineData(null, 11, 11, (int)NativeEditReplacementStatus.AttemptedUnverified, -1)]
    public void ReplacementIsJudgedFromTheEditReadBack(
        string? observed, int selectionStart, int selectionEnd,
        int status, int caret)
    {
        var judged = NativeMethods.ClassifyNativeEditReplacement(
            "Hello wo", "Hello world", 11, observed, (selectionStart, selectionEnd));

        Assert.Equal(((NativeEditReplacementStatus)status, caret), judged);
    }

    [Theory]
    [InlineData("\U0001F642", "\U0001F642", 1, 1)]
    [InlineData("e\u0301", "e\u0301", 2, 1)]
    public void DeletionKeysFollowHowEditorsDeleteText(string before, string after, int backspaces, int deletes)
    {
        Assert.Equal((backspaces, deletes), NativeMethods.ReplacementDeletions(before, after));
    }
}
