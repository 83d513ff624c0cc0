/*
 * Two outcomes with default numbering: Applied is 0, which is the default value, and Ignored is 1.
 */
namespace Commit.Core;

public enum PolicyOutcome
{
    Applied,
    Ignored,
}
