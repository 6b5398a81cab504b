namespace LFSBuddy
{
	/// <summary>
	/// A driver's place in a table of personal bests: position, table size and the entry's group.
	/// </summary>
	public class posQualUser
	{
		public int posUser;
		public int totalUser;
		public int group;

		public posQualUser(int posUser, int totalUser, int group)
		{
			this.posUser = posUser;
			this.totalUser = totalUser;
			this.group = group;
		}
	}
}
