using Xunit;

namespace WindowsKeyInstall.Tests;

public class KeyFormatTests
{
    private const string Key = "VK7JG-NPHTM-C97JM-9MPGT-3V66T";

    [Fact]
    public void ExtractFindsTheKeyInsideLongerText()
    {
        // Lower case, full-width letters and an em dash, with more text after the key.
        Assert.Equal(Key, KeyFormat.Extract("您的金鑰：ｖｋ７jg—npHTM-c97jm-9mpgt-3v66t 請在七天內啟用 THANKS"));
        Assert.Equal(Key, KeyFormat.Extract("key vk7jg nphtm c97jm 9mpgt 3v66t thanks"));
    }

    [Fact]
    public void ExtractGivesNullWhenNoKeyIsThere()
    {
        Assert.Null(KeyFormat.Extract(""));
        Assert.Null(KeyFormat.Extract("hello world"));
        // 30 key characters: the last group runs on, so no key is cut out of it.
        Assert.Null(KeyFormat.Extract("VK7JG-NPHTM-C97JM-9MPGT-3V66TBCDFG"));
    }

    [Fact]
    public void KeyCharsDropsSeparatorsAndStopsAt25()
    {
        Assert.Equal(Key, KeyFormat.Group(KeyFormat.KeyChars("vk7jg npHTM-c97jm—9mpgt 3v66t extra")));
        Assert.Equal("VK7JG-NP", KeyFormat.Group(KeyFormat.KeyChars("vk7-jg np")));
    }

    [Fact]
    public void BadCharsNamesGroupAndKind()
    {
        Assert.Equal(new[] { "第 4 組的數字「0」", "第 5 組的英文字母「O」" },
            KeyFormat.BadChars("VK7JG-NPHTM-C97JM-9MP0T-3V66O"));
    }
}
