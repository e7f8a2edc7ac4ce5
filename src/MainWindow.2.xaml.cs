namespace Melody_DFU
{
	/// <summary>
	/// Carries a whole-number progress value, unlike the float in dfu_callback.
	/// </summary>
	public delegate void ProgressDelegate(int percent);
	/// <summary>
	/// The complete flag marks the final status message.
	/// </summary>
	public delegate void StatusDelegate(string str, bool complete);
}
