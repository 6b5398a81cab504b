/*
 * Racer states numbered 0 to 4, so default(RacerStatus) is NO_WHERE.
 */
namespace LFSBuddy {
    internal enum RacerStatus { NO_WHERE = 0, IN_RACE = 1, END_RACE = 2, IN_SPECTATE = 3, IN_PIT = 4 }
}
