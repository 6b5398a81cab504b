//	<summary>
//		Race confirmation dialog flags.
//	</summary>
namespace InSim {
    /// <summary>
    /// Powers of two, so several flags can be set in one confirmation value.
    /// </summary>
    internal enum confirm {
        CONF_MENTIONED = 1, ///< set if a mention of you is in the message text!
        CONF_CONFIRMED = 2, ///< set if you've done it!
        CONF_PENALTY_DT = 4,
        CONF_PENALTY_SG = 8,
        CONF_PENALTY_30 = 16,
        CONF_PENALTY_45 = 32,
        CONF_DID_NOT_PIT = 64
    }
}
