/*
 * Declares the order a Frame may carry, one kind aimed at one character.
 */
namespace Lightless.Stalker.Mind;

internal enum OrderKind
{
    Summon,
    Fry,
}

internal readonly record struct Order(OrderKind Kind, CharacterId Who);
