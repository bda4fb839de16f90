/*
 * Names a rotation direction; Right is zero, so it is the default.
 */
namespace System;

public enum RotateDirection
{
    Right = 0,
    Left = 1,
}
