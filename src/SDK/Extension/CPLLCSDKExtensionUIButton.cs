/*
 * A button on the device page: pressing it in the host runs the action registered under the
 * button's id, which calls onButtonPressed.
 */
namespace SOLNOTEC.SDK.Extension
	{
	public class CPLLCSDKExtensionUIButton : CPLLCSDKExtensionUI
		{
		public CPLLCSDKExtensionUIButton(ICPLLCOwner owner, CPLLCSDKUIXButton value, int index = 0)
			: base(owner, value.id, index)
			{
			Value					= value;
			action(value.id, value.text, () => onButtonPressed?.Invoke());
			}

		public CPLLCSDKUIXButton							Value				{ get; }
		public System.Action								onButtonPressed;
		}
	}
