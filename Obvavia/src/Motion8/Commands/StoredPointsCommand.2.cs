/*
 * Builds stored-point request packets as WriteInfo buffers; nothing here sends them. Every builder
 * starts from CommandStart, which writes the fixed group byte and the sub-command code, then
 * appends the target device byte and any arguments in wire order. A shared StoredPointsConvert
 * instance is exposed to decode the matching replies.
 */
using PrivoNex.USB;
using System;

namespace Obvavia.Motion8.Commands
{
    public class StoredPointsCommand
    {
        /// <summary>
        /// One instance is created per command object and then reused for decoding replies.
        /// </summary>
        private readonly StoredPointsConvert _Convert;

        public StoredPointsCommand()
        {
            _Convert = new StoredPointsConvert();
        }

        public StoredPointsConvert Convert { get { return _Convert; } }

        /// <summary>
        /// Info is the only request with no device byte; its reply covers every device at once, as
        /// decoded by StoredPointCollectionInfo.
        /// </summary>
        public WriteInfo GetInfo()
        {
            return CommandStart(StoredPointsCmd.Info);
        }

        /// <summary>
        /// This uses the same Add code as Add but sends only the device, so the two requests differ
        /// only in payload length.
        /// </summary>
        public WriteInfo AddCurrent(Device device)
        {
            WriteInfo info = CommandStart(StoredPointsCmd.Add);
            info.Add((byte)device);

            return info;
        }

        /// <summary>
        /// The payload order is device, axis flags, four positions, category and other flags. The
        /// device will parse fields in this order, so reordering them changes the request.
        /// </summary>
        public WriteInfo Add(Device device, AxisFlags flags, Int32 p0, Int32 p1, Int32 p2, Int32 p3, Byte categoryId, UInt32 otherFlags)
        {
            WriteInfo info = CommandStart(StoredPointsCmd.Add);

            info.Add((byte)device);
            info.Add((byte)flags);
            info.Add(p0);
            info.Add(p1);
            info.Add(p2);
            info.Add(p3);
            info.Add(categoryId);
            info.Add(otherFlags);

            return info;
        }

        /// <summary>
        /// Delete addresses a point by its 16-bit list index, while DeleteId uses the 32-bit point
        /// id.
        /// </summary>
        public WriteInfo Delete(Device device, UInt16 index)
        {
            WriteInfo info = CommandStart(StoredPointsCmd.Delete);

            info.Add((byte)device);
            info.Add(index);

            return info;
        }

        public WriteInfo DeleteId(Device device, UInt32 id)
        {
            WriteInfo info = CommandStart(StoredPointsCmd.DeleteId);

            info.Add((byte)device);
            info.Add(id);

            return info;
        }

        /// <summary>
        /// The id follows the device, and then the same fields as Add come in the same order.
        /// </summary>
        public WriteInfo EditId(Device device, UInt32 id, AxisFlags flags, Int32 p0, Int32 p1, Int32 p2, Int32 p3, Byte categoryId, UInt32 otherFlags)
        {
            WriteInfo info = CommandStart(StoredPointsCmd.EditId);

            info.Add((byte)device);
            info.Add(id);

            info.Add((byte)flags);
            info.Add(p0);
            info.Add(p1);
            info.Add(p2);
            info.Add(p3);
            info.Add(categoryId);
            info.Add(otherFlags);

            return info;
        }

        /// <summary>
        /// The old index is written before the new one.
        /// </summary>
        public WriteInfo Move(Device device, UInt16 oldIndex, UInt16 newIndex)
        {
            WriteInfo info = CommandStart(StoredPointsCmd.Move);

            info.Add((byte)device);
            info.Add(oldIndex);
            info.Add(newIndex);

            return info;
        }

        public WriteInfo Get(Device device, UInt16 index)
        {
            WriteInfo info = CommandStart(StoredPointsCmd.Get);

            info.Add((byte)device);
            info.Add(index);

            return info;
        }

        public WriteInfo GetId(Device device, UInt32 id)
        {
            WriteInfo info = CommandStart(StoredPointsCmd.GetId);

            info.Add((byte)device);
            info.Add(id);

            return info;
        }

        public WriteInfo Clear(Device device)
        {
            WriteInfo info = CommandStart(StoredPointsCmd.Clear);

            info.Add((byte)device);

            return info;
        }

        public WriteInfo Goto(Device device, UInt16 index)
        {
            WriteInfo info = CommandStart(StoredPointsCmd.Goto);

            info.Add((byte)device);
            info.Add(index);

            return info;
        }

        public WriteInfo GotoNext(Device device)
        {
            WriteInfo info = CommandStart(StoredPointsCmd.GotoNext);

            info.Add((byte)device);

            return info;
        }

        public WriteInfo GotoPrevious(Device device)
        {
            WriteInfo info = CommandStart(StoredPointsCmd.GotoPrevious);

            info.Add((byte)device);

            return info;
        }

        public WriteInfo GotoId(Device device, UInt32 id)
        {
            WriteInfo info = CommandStart(StoredPointsCmd.GotoId);

            info.Add((byte)device);
            info.Add(id);

            return info;
        }

        public WriteInfo History(Device device)
        {
            WriteInfo info = CommandStart(StoredPointsCmd.History);

            info.Add((byte)device);

            return info;
        }

        /// <summary>
        /// Every request begins with the fixed byte 4 and then the stored-point sub-command code,
        /// and each call returns a new buffer.
        /// </summary>
        private WriteInfo CommandStart(StoredPointsCmd command)
        {
            WriteInfo info = new WriteInfo();

            info.Add((byte)4);
            info.Add((byte)command);

            return info;
        }
    }
}
