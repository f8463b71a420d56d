/*
 * Defines the animation records passed through JSON and converts lists of them to and from
 * camel-case JSON. Optional parts are written only when set, and reading accepts any property-name
 * casing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>Serialized animation metadata bridged from the PPTX source into parser segments.</summary>
internal sealed record PptxAnimationDto(
	string Id,
	string ElementId,
	string Effect,
	string Type,
	double Duration,
	double Delay,
	int Order,
	string Trigger)
{
	public const string SlideTransitionElementId = "slide";

	/// <summary>
	/// Null values are left out of the written JSON, and when the property is missing on read it
	/// stays null.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public AnimationTimingOptions? Timing { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public AnimationInteractionOptions? Interaction { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? ReferenceEntryId { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public PptxRotationAnimation? Rotation { get; init; }

	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public PptxScaleAnimation? Scale { get; init; }
}

/// <summary>Rotation endpoints from PowerPoint's animRot behavior.</summary>
internal sealed record PptxRotationAnimation(double From, double To, bool Additive);

/// <summary>Scale endpoints from PowerPoint's animScale behavior.</summary>
internal sealed record PptxScaleAnimation(double FromX, double FromY, double ToX, double ToY);

internal static class PptxAnimationJson
{
	/// <summary>
	/// Both methods share these options so names written as camel case read back the same way;
	/// case-insensitive matching also accepts PascalCase input.
	/// </summary>
	private static readonly JsonSerializerOptions Options = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		PropertyNameCaseInsensitive = true,
	};

	public static string Serialize(IReadOnlyList<PptxAnimationDto> animations)
	{
		return JsonSerializer.Serialize(animations, Options);
	}

	public static IReadOnlyList<PptxAnimationDto> Deserialize(string? json)
	{
		// Null, empty or whitespace input returns an empty array without calling the parser.
		if (string.IsNullOrWhiteSpace(json))
		{
			return Array.Empty<PptxAnimationDto>();
		}

		// The JSON literal null deserializes to null, so an empty list replaces it; malformed JSON
		// still throws.
		return JsonSerializer.Deserialize<List<PptxAnimationDto>>(json, Options)
			?? new List<PptxAnimationDto>();
	}
}
