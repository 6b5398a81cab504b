//	<summary>
//		Available works to do in the pits.
//	</summary>
namespace InSim {
    /// <summary>
    /// Values are single bits combined into one mask, so several services can be set at once; bit 0
    /// is unused and the order of declaration differs from the order of the bits.
    /// </summary>
    internal enum PIT_work {
        PSE_NOTHING = 0, ///< stop but no service requested
        PSE_STOP = (1 << 1), ///< we were stopped
        PSE_FR_DAM = (1 << 2), ///< repair damage including suspension
        PSE_FR_WHL = (1 << 3), ///< change front right wheel
        PSE_LE_FR_DAM = (1 << 4),
        PSE_LE_FR_WHL = (1 << 5),
        PSE_RE_DAM = (1 << 8),
        PSE_RE_WHL = (1 << 9),
        PSE_LE_RE_DAM = (1 << 10),
        PSE_LE_RE_WHL = (1 << 11),
        /// <summary>
        /// Right front bits 6 and 7 sit between left front and rear, so a new service needs a free
        /// bit, not the next line's shift.
        /// </summary>
        PSE_RI_FR_DAM = (1 << 6),
        PSE_RI_FR_WHL = (1 << 7),
        PSE_RI_RE_DAM = (1 << 12),
        PSE_RI_RE_WHL = (1 << 13),
        PSE_BODY_MINOR = (1 << 14),
        PSE_BODY_MAJOR = (1 << 15),
        PSE_SETUP = (1 << 16), ///< change setup (might be qual or race setup)
        PSE_REFUEL = (1 << 17)
    }
}
