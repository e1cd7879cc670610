using System.Numerics;

namespace Lightless.Stalker.Mind;

internal enum MotionKind : byte
{
  Hold,//stop over the position I already hold
  Toward,//walk at a goal until close, or for at most a span when there is no goal
  Stagger,//roll about under the same input the press uses
  ClimbAway,//ride the goal up while I face another
  Look,//just turn and face
  Backstep,//move with the position, not toward it, while I face
}

internal record struct Motion(
  MotionKind Kind,
  Vector3 Goal,
  Vector3 LookAt,
  float Speed,
  Gait Gait,
  bool Reach,
  bool Crouch,
  float Pace,
  float JitterYaw,
  float JitterPitch,
  Vector2 StaggerInput,
  float ClimbSpeed)
{
  /// <summary>
  /// Every factory below copies Hold with `with`, so any field a kind leaves unset keeps these
  /// values: pace 1, no gait, no jitter, climb speed 1.
  /// </summary>
  public static Motion Hold { get; } = new(
    MotionKind.Hold, default, default, 0f, Gait.None, default, default, 1f, 0f, 0f, default, 1f);

  public static Motion Look(Vector3 at) =>
    Hold with { Kind = MotionKind.Look, LookAt = at };

  public static Motion Toward(Vector3 goal, float speed, Gait gait) =>
    Hold with { Kind = MotionKind.Toward, Goal = goal, Speed = speed, Gait = gait };

  public static Motion Backstep(Vector3 at, float speed) =>
    Hold with { Kind = MotionKind.Backstep, LookAt = at, Speed = speed };

  /// <summary>
  /// Stagger leaves Goal at default, so only LookAt and the input steer it.
  /// </summary>
  public static Motion Stagger(Vector3 at, Vector2 input, bool crouch) =>
    Hold with { Kind = MotionKind.Stagger, LookAt = at, StaggerInput = input, Crouch = crouch };

  /// <summary>
  /// Speed is always 1 here; how fast it climbs comes from climbSpeed instead.
  /// </summary>
  public static Motion ClimbAway(Vector3 goal, Vector3 at, float climbSpeed) =>
    Hold with { Kind = MotionKind.ClimbAway, Goal = goal, LookAt = at, Speed = 1f, ClimbSpeed = climbSpeed };
}
