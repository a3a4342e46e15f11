// Stand-in for System.Messaging (MSMQ): Mono's own runs over RabbitMQ and rejects
// MessageQueueTransactionType.Automatic. Only what Host4 calls. A queue is a folder under
// the user's local application data (".\private$\test" -> msmq/private$/test); a message is a
// file holding its label on the first line and its body, serialized as XML, after it.
using System.IO;
using System.Transactions;
using System.Xml.Serialization;

namespace System.Messaging
{
    public enum MessageQueueTransactionType { None, Automatic, Single }

    public class MessageQueue : ComponentModel.Component
    {
        readonly string path;

        public MessageQueue(string path)
        {
            this.path = path;
        }

        public static bool Exists(string path) => Directory.Exists(Folder(path));

        public static MessageQueue Create(string path, bool transactional)
        {
            Directory.CreateDirectory(Folder(path));
            return new MessageQueue(path);
        }

        internal static string Folder(string path) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "msmq",
            path.TrimStart('.', '\\').Replace('\\', Path.DirectorySeparatorChar));

        /// <summary>
        /// With Automatic inside a transaction, the message enters the queue when the transaction
        /// commits and is dropped when it rolls back; otherwise at once.
        /// </summary>
        public void Send(object obj, string label, MessageQueueTransactionType transactionType)
        {
            var file = Path.Combine(Folder(path), DateTime.UtcNow.Ticks.ToString("D19") + "-" + Guid.NewGuid().ToString("N"));
            Action write = () =>
            {
                using (var writer = new StreamWriter(file + ".tmp"))
                {
                    writer.WriteLine(label);
                    new XmlSerializer(obj.GetType()).Serialize(writer, obj);
                }
                File.Move(file + ".tmp", file + ".msg");
            };
            if (transactionType == MessageQueueTransactionType.Automatic && Transaction.Current != null)
                Transaction.Current.EnlistVolatile(new SendOnCommit(write), EnlistmentOptions.None);
            else
                write();
        }

        class SendOnCommit : IEnlistmentNotification
        {
            readonly Action write;

            public SendOnCommit(Action write)
            {
                this.write = write;
            }

            public void Prepare(PreparingEnlistment preparingEnlistment) => preparingEnlistment.Prepared();
            public void Commit(Enlistment enlistment)
            {
                write();
                enlistment.Done();
            }
            public void Rollback(Enlistment enlistment) => enlistment.Done();
            public void InDoubt(Enlistment enlistment) => enlistment.Done();
        }
    }
}
