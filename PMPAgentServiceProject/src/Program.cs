/*
 * Hosts AgentService as a Windows service; ServiceBase.Run blocks until the service stops.
 */
using System.ServiceProcess;

namespace PMPAgentServiceProject
{
    static class Program
    {
        static void Main()
        {
            AgentService servicetoRun = new AgentService();
            ServiceBase.Run(new ServiceBase[] { servicetoRun });
        }
    }
}
