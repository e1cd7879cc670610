namespace Lightless.Stalker.Form;

internal enum TwitchMood
{
    Still,
    Moving,
    Burning,
}

// Order must match FormPoseRules.Lengths; bone objects are named by ToString().
internal enum FormBone
{
    Pelvis,
    Spine,
    Chest,
    Neck,
    Skull,
    UpperArmL,
    ForearmL,
    HandL,
    UpperArmR,
    ForearmR,
    HandR,
    ThighL,
    ShinL,
    FootL,
    ThighR,
    ShinR,
    FootR,
}

// 0-14 are the measured ragdoll points in the order of RestMeasured; Mid and Collar are set by Complete.
internal enum FormJoint
{
    Hip,
    Chest,
    HeadBase,
    ShoulderL,
    ElbowL,
    HandL,
    ShoulderR,
    ElbowR,
    HandR,
    LegL,
    KneeL,
    FootL,
    LegR,
    KneeR,
    FootR,
    Mid,
    Collar,
}
