/*
 * Stores a TestMarksMessage as a migration message for one application server. The message is
 * XML-serialised by its runtime type into UTF-8 bytes without a byte order mark, and the type's
 * full name is stored with it so the body can be deserialised later.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Contracts.DTO.MigrationMessages;
using Contracts.Services;
using DB.Dao.Interfaces;
using DB.Objects;

namespace Server.Services
{
    /// <summary>
    /// Сообщения миграции: тело - XML сообщения (UTF-8), тип - полное имя его класса в сборке Contracts,
    /// как их читает ConverterService.ToDtoMigrationMessage.
    /// </summary>
    public class MigrationMessageService : IMigrationMessageService
    {
        public IMigrationMessageDao MigrationMessageDao { private get; set; }
        public IApplicationServerDao ApplicationServerDao { private get; set; }

        public void CreateMigrationMessage(long appServerId, TestMarksMessage message)
        {
            var body = new MemoryStream();
            // Disposing the writer flushes it and closes the MemoryStream. ToArray still works on
            // a closed MemoryStream, so the body can be read after the using block.
            using (var writer = new StreamWriter(body, new UTF8Encoding(false)))
                new XmlSerializer(message.GetType()).Serialize(writer, message);
            MigrationMessageDao.Save(new MigrationMessage
                                         {
                                             Type = message.GetType().FullName,
                                             Body = body.ToArray(),
                                             Receiver = ApplicationServerDao.Get(appServerId)
                                         });
        }
    }
}
