/*
 * Declares a family of immutable effect records, with each nested case deriving from the abstract
 * base so that effects can be told apart by their type.
 */
namespace Lightless.Stalker.Mind;

using System.Numerics;

/// <summary>
/// Records give value equality, so two effects of the same case with identical fields compare
/// equal.
/// </summary>
internal abstract record Effect
{
    public sealed record Warp(Vector3 At) : Effect;
    public sealed record Park() : Effect;
    public sealed record Cling(Vector3 At, Vector3 Normal) : Effect;
    public sealed record Unattach() : Effect;

    public sealed record Aftermath(CharacterId Who, float Injury) : Effect;
    public sealed record FearJolt(CharacterId Who, float Fear) : Effect;

    public sealed record Noticed(CharacterId Who) : Effect;
    public sealed record Lunge(CharacterId Who) : Effect;
    public sealed record Reprieve() : Effect;

    /// <summary>
    /// Carries two separate durations in seconds: a warning span and a dark span.
    /// </summary>
    public sealed record SnuffBegin(CharacterId Who, float WarnSeconds, float DarkSeconds) : Effect;
    public sealed record SnuffEnd(CharacterId Who) : Effect;
    public sealed record SnuffCancel(CharacterId Who) : Effect;

    /// <summary>
    /// BurnSeconds is zero when it is omitted.
    /// </summary>
    public sealed record Fx(FxKind Kind, Vector3 At, float BurnSeconds = 0f) : Effect;

    public sealed record Ragdoll(float Seconds) : Effect;
    public sealed record Unragdoll() : Effect;

    public sealed record Log(string Text) : Effect;
}
