namespace org.fentetix.cmcf.aum
{
	/// <summary>
	/// What the last update check found.
	/// </summary>
	public enum AUMUpdateStatus
	{
		UPDATE_STATUS_NOT_CHECKED,
		UPDATE_STATUS_NO_NEW_UPDATES,
		UPDATE_STATUS_OPTIONAL,
		UPDATE_STATUS_MANDATORY
	}
}
