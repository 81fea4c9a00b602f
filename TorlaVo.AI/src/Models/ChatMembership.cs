using System.Text.Json.Serialization;

namespace TorlaVo.AI.Models;

/// <summary>Whether a member's access comes from a team grant or a direct grant.</summary>
[JsonConverter(typeof(SnakeCaseEnumConverter<MemberSource>))]
public enum MemberSource { Team, Direct }

/// <summary>Where a comment is anchored: a point, an area, or an item.</summary>
[JsonConverter(typeof(SnakeCaseEnumConverter<CommentAnchorType>))]
public enum CommentAnchorType { Point, Area, Item }

/// <summary>
/// A comment is either open or resolved; it is serialized in snake case like the other membership
/// enums.
/// </summary>
[JsonConverter(typeof(SnakeCaseEnumConverter<CommentStatus>))]
public enum CommentStatus { Open, Resolved }
