/*
 * Unit tests for Licensing: they check how Explain sorts HRESULT codes into error kinds and fills
 * its texts, how GetHResult picks a code out of a wrapped exception, and which status texts belong
 * to a status number.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace WindowsKeyInstall.Tests;

public class LicensingTests
{
    /// <summary>
    /// Taking the code as uint lets hex literals above int.MaxValue be written; unchecked
    /// reinterprets the bits as the negative int that Licensing.Explain takes.
    /// </summary>
    private static LicenseError Explain(uint hr, bool keyInstalled = false, bool kmsKey = false)
    {
        return Licensing.Explain(unchecked((int)hr), keyInstalled, kmsKey);
    }

    [Fact]
    public void ExplainSortsCodesIntoKinds()
    {
        Assert.Equal(ErrorKind.Invalid, Explain(0xC004F050).Kind);
        Assert.Equal(ErrorKind.Edition, Explain(0xC004F069).Kind);
        Assert.Equal(ErrorKind.Blocked, Explain(0xC004C008).Kind);
        Assert.Equal(ErrorKind.Kms, Explain(0xC004F074).Kind);
        Assert.Equal(ErrorKind.Network, Explain(0x80072EE7).Kind);
        Assert.Equal(ErrorKind.Other, Explain(0x80004005).Kind);
        Assert.Equal(ErrorKind.Network, Explain(0x8007232B).Kind);
        // The same code counts as Network by default but as Kms when kmsKey is set.
        Assert.Equal(ErrorKind.Kms, Explain(0x8007232B, kmsKey: true).Kind);
    }

    [Fact]
    public void ExplainSaysWhenTheKeyIsAlreadyInstalled()
    {
        Assert.Equal("0xC004F050", Explain(0xC004F050).Code);
        Assert.DoesNotContain("金鑰已經裝進系統了", Explain(0x80004005).Body);
        // The extra sentence is appended at the end of Body only when keyInstalled is true.
        Assert.EndsWith("（金鑰已經裝進系統了，只差啟用。）", Explain(0x80004005, keyInstalled: true).Body);
    }

    [Fact]
    public void GetHResultPrefersTheComCode()
    {
        // The COM error is only the inner exception, so GetHResult must return its code rather
        // than the wrapper's own HResult.
        var wrapped = new InvalidOperationException("wrapper", new COMException("activate", unchecked((int)0xC004F050)));
        Assert.Equal(unchecked((int)0xC004F050), Licensing.GetHResult(wrapped));
        var plain = new TimeoutException();
        Assert.Equal(plain.HResult, Licensing.GetHResult(plain));
    }

    [Fact]
    public void StatusTexts()
    {
        Assert.Equal("已啟用", Licensing.StatusShort(1));
        Assert.Equal("已啟用", Licensing.StatusLong(1));
        // -1: no Windows product with a key was found.
        Assert.Equal("尚未啟用", Licensing.StatusShort(-1));
        // For -1 the short and long texts differ, and the long one shows the raw number.
        Assert.Equal("狀態碼 -1", Licensing.StatusLong(-1));
    }
}
