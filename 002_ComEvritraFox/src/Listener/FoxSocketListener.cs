/*
 * Socket callbacks: one interface hears of each new socket, the other of a socket's messages, its
 * closing and failed sends.
 */
using Com.Evritra.Fox.Socket;

namespace Com.Evritra.Fox.Listener
{
    internal interface FoxSocketListener
    {
        void onNewSocket(FoxSocket socket);
    }

    internal interface FoxSocketMsgListener
    {
        void onMessage(FoxSocket sender, Message msg);
        void onClose(FoxSocket sender);
        void onSendMsgFailed(FoxSocket sender, Message msg);
    }
}
