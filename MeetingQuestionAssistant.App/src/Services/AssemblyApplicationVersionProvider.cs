/*
 * Reads three version strings from an assembly once, at construction, and exposes them as Current.
 * Informational version falls back to file version, which falls back to assembly version, so every
 * field has a value.
 */
using System.Reflection;
using MeetingQuestionAssistant.Core.Abstractions;
using MeetingQuestionAssistant.Core.Models;

namespace MeetingQuestionAssistant.App.Services;

public sealed class AssemblyApplicationVersionProvider : IApplicationVersionProvider
{
    /// <summary>
    /// Uses the entry assembly, or this type's own assembly when there is no entry assembly.
    /// </summary>
    public AssemblyApplicationVersionProvider()
        : this(Assembly.GetEntryAssembly() ?? typeof(AssemblyApplicationVersionProvider).Assembly)
    {
    }

    public AssemblyApplicationVersionProvider(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var assemblyVersion = assembly.GetName().Version?.ToString() ?? "Unknown";
        var fileVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? assemblyVersion;
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? fileVersion;
        Current = new ApplicationVersion(informationalVersion, assemblyVersion, fileVersion);
    }

    public ApplicationVersion Current { get; }
}
