/*
 * The contracts between a driver entity (the owner) and the parts it drives: configuration
 * attributes, published properties, type definitions, device models and pages, and the delegates
 * the platform raises its notifications with.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK
	{
	public delegate void sendBool(bool state);
	public delegate void sendNothing();
	public delegate void sendString(string message);
	public delegate void sendException(string area, Exception ex);

	/// <summary>
	/// The driver entity that device models, pages and UI controls work through; CPLLCSDKExtensionBase
	/// implements it.
	/// </summary>
	public interface ICPLLCOwner
		{
		CPLLCSDKExtensionBase						Base				{ get; }
		ReflectedAttributeDriverEntity				Entity				{ get; }
		CPLLCIO										Integrator					{ get; }
		CPLLCSDKDeviceSettings						Settings			{ get; }
		Dictionary<string, ICPLLCProperty>			Properties			{ get; }
		Dictionary<string, ICPLLCTypeDefinition>	TypeDefinitions		{ get; }
		Dictionary<string, SOLNOTECEvent>			Events				{ get; }
		Dictionary<string, SOLNOTECAction>			Actions				{ get; }
		bool										initializing		{ get; }
		bool										isEnabled			{ get; }
		bool										isInitialized		{ get; set; }
		bool										isLicensed			{ get; }
		bool										isTesting			{ get; }
		void beginExtension(bool establishSOLNOTEC = false, bool link = true);
		void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
		/// <summary>
		/// Records that a command arrived from the home.
		/// </summary>
		void commandArrived();
		}

	/// <summary>
	/// An entity whose setup the host applies through its configuration controller.
	/// </summary>
	public interface ICPLLCConfigurable
		{
		DataDrivenConfigurationController			ConfigurationController	{ get; }
		}

	/// <summary>
	/// One configuration item; Changed tells whether the last apply changed its value.
	/// </summary>
	public interface ICPLLCAttribute
		{
		bool										Changed				{ get; }
		}

	/// <summary>
	/// A value the owner publishes to the host.
	/// </summary>
	public interface ICPLLCProperty
		{
		void Remove();
		void Resend();
		}

	/// <summary>
	/// A data type the owner registers with the host.
	/// </summary>
	public interface ICPLLCTypeDefinition
		{
		}

	public interface ICPLLCDevice
		{
		void update();
		}

	public interface ICPLLCDeviceExtension
		{
		void RetrieveAttributes();
		void establishActions();
		void establishEvents();
		void handleInitialization();
		}

	/// <summary>
	/// A native device model: it declares its own setup and publishes the device's state.
	/// </summary>
	public interface ICPLLCDeviceModel
		{
		void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
		void handleInitialization();
		void licenseStateChanged(bool state);
		void Link();
		void setOutput(Action<string> console, Action<string, Exception> exception);
		void Update();
		}

	/// <summary>
	/// A device page: the device shown as a page of the host's UI.
	/// </summary>
	public interface ICPLLCDevicePage : ICPLLCDevice, ICPLLCDeviceExtension
		{
		void establishProperties();
		void Link();
		void setOutput(Action<string> console, Action<string, Exception> exception);
		void updateUI();
		void updateUIInitialize();
		}
	}
