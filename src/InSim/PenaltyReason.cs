//	<summary>
//		Race penalty reasons.
//	</summary>
namespace InSim {
    internal enum PenaltyReason {
        PENR_UNKNOWN = 0, 
        PENR_ADMIN = 1,
        PENR_WRONG_WAY = 2,
        PENR_FALSE_START = 3,
        PENR_SPEEDING = 4,
        PENR_STOP_SHORT = 5,
        PENR_STOP_LATE = 6,
        /// <summary>
        /// Equals the count of reasons before it, seven values numbered 0 to 6.
        /// </summary>
        PENR_NUM = 7
    }
}
