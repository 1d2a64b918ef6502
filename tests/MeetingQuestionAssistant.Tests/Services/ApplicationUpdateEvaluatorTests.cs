/*
 * Checks how ApplicationUpdateEvaluator.Evaluate decides on an update from the installed version
 * and a release manifest. It returns null when nothing newer can be established. Otherwise it
 * returns an ApplicationUpdate that carries the manifest's notes and URL, with IsRequired set by
 * the mode and the minimum version.
 */
using MeetingQuestionAssistant.Core.Models;
using MeetingQuestionAssistant.Core.Services;
using Xunit;

namespace MeetingQuestionAssistant.Tests.Services;

public sealed class ApplicationUpdateEvaluatorTests
{
    [Fact]
    public void A_newer_release_is_offered_with_the_manifest_details()
    {
        var update = ApplicationUpdateEvaluator.Evaluate(
            new ApplicationVersion("1.2.0+abc123", "1.2.0.0", "1.2.0.0"),
            new ApplicationReleaseManifest("1.3.0", "optional", "1.0.0", "Fixes.", "https://example.test/setup.exe"));

        Assert.Equal(new ApplicationUpdate("1.2.0+abc123", "1.3.0", "Fixes.", false, "https://example.test/setup.exe"), update);
    }

    /// <summary>
    /// A null expected value means no update is offered at all. "1.3" equals "1.3.0". The
    /// prerelease "1.3.0-beta.2" sorts below 1.3.0, and "beta.10" sorts above "beta.9". "Required"
    /// matches in any case. An installed version below the minimum forces the update. An unreadable
    /// minimum leaves it optional.
    /// </summary>
    [Theory]
    [InlineData("1.3.0", "1.3.0", "optional", null, null)]
    [InlineData("1.3", "1.3.0", "optional", null, null)]
    [InlineData("1.3.0-beta.2", "1.3.0", "optional", null, false)]
    [InlineData("1.3.0-beta.10", "1.3.0-beta.9", "optional", null, null)]
    [InlineData("1.1.9", "1.3.0", "optional", "1.2.0", true)]
    [InlineData("1.2.9", "1.3.0", "Required", null, true)]
    [InlineData("1.2.9", "1.3.0", "optional", "not a version", false)]
    [InlineData("1.2.9", "latest", "required", null, null)]
    [InlineData("Unknown", "1.3.0", "required", null, null)]
    public void Decides_none_optional_or_required(string installed, string latest, string mode, string? minimum, bool? required)
    {
        var update = ApplicationUpdateEvaluator.Evaluate(
            new ApplicationVersion(installed, installed, installed),
            new ApplicationReleaseManifest(latest, mode, minimum, null, "https://example.test/setup.exe"));

        Assert.Equal(required, update?.IsRequired);
    }
}
