namespace WxConnectionJob
{
	/// <summary>
	/// Messages ConnectionJob.HandleMessage acts on.
	/// </summary>
	public enum ConnectionJobMsgs
	{
		NoAction,
		DoSerial,
		DoModem,
		DoNetwork,
		DeleteForm
	}
}
