/*
 * Wall directions, whose values 0 to 3 index SonarAudio's four wall voices.
 */
namespace MK11AccessKit.Core;

internal enum WallDir
{
    North = 0,
    South = 1,
    East = 2,
    West = 3,
}
