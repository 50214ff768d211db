using System;
using System.ServiceModel;
using System.ServiceModel.Description;

using MinoTia.Security.Authorization.AuthorizationSubscriber;

namespace AuthorizationSubscriberHost
{
    // Does IIS's part: hosts the AuthorizationSubscriber as App.config configures it.
    public class Program
    {
        public static void Main(string[] args)
        {
            ServiceHost host = new ServiceHost(typeof(AuthorizationSubscriber));
            host.Open();
            foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
            {
                Console.WriteLine("listening on " + endpoint.Address);
            }
            Console.WriteLine("press Enter to stop");
            Console.ReadLine();
            host.Close();
        }
    }
}
