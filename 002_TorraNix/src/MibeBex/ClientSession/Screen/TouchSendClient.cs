/*
 * Encodes touch events as text, encrypts them with the shared EncryptionManager and queues them on
 * a UDP client socket aimed at the token's endpoint. Queued messages go out only after Start has
 * run.
 */
using System.Text;

namespace TorraNix.MibeBex.ClientSession.Screen
{
    public class TouchSendClient
    {
        private UDPSocket touchClient;
        private EncryptionManager encryption;

        /// <summary>
        /// Net count of down events minus up events; any other touch type leaves it unchanged.
        /// </summary>
        private int touchState;
        private int touchCounter;

        public TouchSendClient(ConnectionToken sendToken, EncryptionManager encryption)
        {
            touchClient = new UDPSocket();
            this.encryption = encryption;
            touchClient.Client(sendToken.ip, sendToken.port);
        }

        public void Start()
        {
            touchClient.StartThread();
        }

        public void Stop()
        {
            touchClient.StopThread();
        }

        public void writeTouch(int x, int y, TouchType touch)
        {
            switch (touch)
            {
                case (TouchType.down):
                    {
                        ++touchState;
                        break;
                    }
                case (TouchType.up):
                    {
                        --touchState;
                        break;
                    }
            }

            // The format is touch_T_x_y_counter_state, where T is the enum's integer value. The
            // state is updated first, and the counter is sent before it is incremented. So a first
            // down at (100, 200) gives touch_T_100_200_0_1.
            byte[] buffer = Encoding.UTF8.GetBytes("touch_" + (int)touch + "_" + x + "_" + y + "_" + touchCounter++ + "_" + touchState);
            touchClient.Send(encryption.Encrypt(buffer));
        }
    }
}
