/*
 * Holds a resource's file base name and extension as an immutable record, whose generated equality
 * compares both strings by value.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Output;
using CallaVia.Studio.Domain.Presentation;
using CallaVia.Studio.Domain.Project;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

internal sealed record JpresResource(string FileBase, string Extension);
