/*
 * Four-value enum; Off is the default value of any field of this type.
 */
namespace Helix.Core;

public enum AutopilotMode
{
    Off,
    Partial,
    Full,
    Review
}
