namespace Renvetec.UPnP
{
    using System;
    using System.Xml.Serialization;
    using System.Threading.Tasks;

    /// <summary>
    /// Service interface for UPnP services.
    /// </summary>
    public interface IService : IXmlSerializable
    {
        #region Methods

        /// <summary>
        /// Creates an Action on a Device Service.
        /// </summary>
        /// <param name="actionName">Action name to create.</param>
        /// <returns>Action on service device.</returns>
        IAction AddAction(string actionName);

        /// <summary>
        /// Gets an action on a device service.
        /// </summary>
        /// <param name="actionName">Action name to find.</param>
        /// <returns>Action matching the name, else null.</returns>
        IAction GetAction(string actionName);

        /// <summary>
        /// Gets the actions.
        /// </summary>
        IAction[] Actions { get; }

        /// <summary>
        /// Gets the count of the actions.
        /// </summary>
        int ActionCount { get; }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the service type for the service.
        /// </summary>
        string ServiceType { get; set; }

        /// <summary>
        /// Gets or sets the service id for the service.
        /// </summary>
        string ServiceId { get; set; }

        /// <summary>
        /// Gets the full url to the service description URL.
        /// </summary>
        Uri ServiceDescriptionURL { get; }

        /// <summary>
        /// Gets or sets the relative service description URL.
        /// </summary>
        string RelativeServiceDescriptionURL { get; set; }

        /// <summary>
        /// Gets the full url to the control URL.
        /// </summary>
        Uri ControlURL { get; }

        /// <summary>
        /// Gets or sets the relative control URL.
        /// </summary>
        string RelativeControlURL { get; set; }

        /// <summary>
        /// Gets the absolute string to the event sub URL.
        /// </summary>
        Uri EventSubURL { get; }

        /// <summary>
        /// Gets or sets the relative eventsub url.
        /// </summary>
        string RelativeEventSubURL { get; set; }

        /// <summary>
        /// Gets or sets the device.
        /// </summary>
        IDevice Device { get; set; }

        /// <summary>
        /// Gets the root device.
        /// </summary>
        IRoot Root { get; }

        /// <summary>
        /// Gets or sets whether the service is disabled or not.
        /// </summary>
        bool Disabled { get; set; }

        /// <summary>
        /// Reads the service description from the remote UPnP service.
        /// </summary>
        void ReadServiceDescription();

        /// <summary>
        /// Invokes a UPnP action.
        /// </summary>
        /// <param name="action">Action to get a response from.</param>
        /// <returns>Response xml document.</returns>
        string Invoke(IAction action);

        /// <summary>
        /// Invokes a UPnP action.
        /// </summary>
        /// <param name="action">Action to get a response from.</param>
        /// <param name="timeout">Timeout in ms till we give up.</param>
        /// <returns>Response xml document.</returns>
        string Invoke(IAction action, int timeout);

        /// <summary>
        /// Removes an action from the device service by name.
        /// </summary>
        /// <param name="name">Name of action to remove.</param>
        void RemoveAction(string name);

        /// <summary>
        /// Invokes a UPnP action.
        /// </summary>
        /// <param name="action">Action to get a response from.</param>
        /// <returns>Response xml document.</returns>
        Task<string> InvokeAsync(IAction action);

        /// <summary>
        /// Invokes a UPnP action.
        /// </summary>
        /// <param name="action">Action to get a response from.</param>
        /// <param name="timeout">Timeout in ms till we give up.</param>
        /// <returns>Response xml document.</returns>
        Task<string> InvokeAsync(IAction action, int timeout);

        #endregion
    }
}
