//	<summary>
//		Actions to be submited to a voting.
//	</summary>
namespace InSim {
    internal enum VoteAction {
        /// <summary>
        /// VOTE_NUM counts the real actions and is not an action itself.
        /// </summary>
        VOTE_NONE = 0, VOTE_END = 1, VOTE_RESTART = 2, VOTE_QUALIFY = 3, VOTE_NUM = 4
    }
}
