/*
 * Defines a two-state setting with Enabled and Disabled values.
 */
using TelraRa.Transport;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;

namespace ZendaNia.ViewModels
{
    /// <summary>
    /// Enabled is the default, since it is zero.
    /// </summary>
    public enum eDhcp { Enabled, Disabled }
}
