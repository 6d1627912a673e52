/*
 * Radio platform kinds; Unknown is first, so a default value reads as Unknown.
 */
namespace Shared.Contracts.Radio;

public enum RadioPlatform
{
    Unknown,
    Microburst,
    DeepEddy,
    BigBend,
}
