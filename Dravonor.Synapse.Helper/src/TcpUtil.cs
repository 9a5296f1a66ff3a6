/*
 * Connects to a TCP host, retrying on socket errors, then writes one string over the connection.
 */
using System.Net.Sockets;
using System.Threading;

namespace Dravonor.Synapse.Helper
{
    public class TcpUtil
    {
        public static void WriteToTcp(string host, int port, string data, int retry = -1)
        {
            using (TcpClient tcpClient = new TcpClient())
            {
                bool success = false;
                int retries = 0;
                // A negative retry means 5 attempts; 0 or 1 still allows one attempt, because the
                // check runs after a failure.
                int _setRetry = retry > -1 ? retry : 5;
                do
                {
                    try
                    {
                        tcpClient.Connect(host, port);
                        success = true;
                    }
                    catch (SocketException)
                    {
                        retries++;
                        if (retries >= _setRetry)
                        {
                            // With 5 attempts, four one-second waits pass before the last
                            // SocketException is rethrown.
                            throw;
                        }
                        Thread.Sleep(1000);
                    }
                } while (!success);

                using (NetworkStream networkStream = tcpClient.GetStream())
                using (System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(networkStream))
                {
                
                        streamWriter.Write(data);
                        // Pushes the buffered text onto the network before the writers are
                        // disposed.
                        streamWriter.Flush();
                }
            }   
        }
    }
}
