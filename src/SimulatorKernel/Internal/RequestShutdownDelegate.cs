/*
 * Callback signature carrying a shutdown request's requester, force flag and target version.
 */
namespace torneTec.Veos.Components.SimulatorKernel.Internal
{
	internal delegate void RequestShutdownDelegate(string requester, bool force, string newVersion);
}
