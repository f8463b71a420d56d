/*
 * Declares one attempt to hard-link a source path to a destination path, with a bool result.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CallaVia.Studio.Services.ProjectSync.Runtime;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.ProjectSync.Integration;

internal interface IProjectSyncHardLinkCreator
{
    bool TryCreate(string sourcePath, string destinationPath);
}
