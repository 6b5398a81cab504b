//	<summary>
//		Race penalty type (short type).
//	</summary>
namespace InSim {
    internal enum PenaltyType {
        /// <summary>
        /// PENALTY_NUM counts the kinds; each valid state follows its own penalty.
        /// </summary>
        PENALTY_NONE = 0, PENALTY_DT = 1, PENALTY_DT_VALID = 2, PENALTY_SG = 3, PENALTY_SG_VALID = 4, PENALTY_30 = 5, PENALTY_45 = 6, PENALTY_NUM = 7
    }
}
