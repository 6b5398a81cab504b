//	<summary>
//		Buttons actions.
//	</summary>
namespace InSim {
    // Button function
    internal enum ButtonFunction {
        /// <summary>
        /// BFN_DEL_BTN is 0 yet declared last, so the numeric order is not the declaration order.
        /// </summary>
        BFN_CLEAR = 1, ///< Clear all buttons
        BFN_USER_CLEAR = 2, ///< User cleared some buttons
        BFN_REQUEST = 3, ///< Layout buttons request
        BFN_DEL_BTN = 0 ///< Delete a button
    }
}
