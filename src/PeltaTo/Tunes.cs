/*
 * Groups all of the device's settings blocks into one object and serializes them as a single
 * contiguous buffer: the common block, then two DIInput, two IInput, one IOutput and one DOutput.
 * Each child reads or writes at offset plus the bytes already handled and returns its own count,
 * and the running total places the next block. The array lengths and the block order fix the
 * layout, and Size must agree with them for the length check to pass. Construction must create
 * every element before Clear, CopyFrom or serialization touch them.
 */
using System;
using CommonNamespace;

namespace PeltaTo
{
    internal class Tunes
    {
        public CommonTunes _common;
        /// <summary>
        /// The array lengths are part of the buffer layout, so changing one shifts every later
        /// block and changes Size.
        /// </summary>
        public DIInput[] _diinputs = new DIInput[2];
        public IInput[] _iinputs = new IInput[2];
        public IOutput[] _ioutputs = new IOutput[1];
        public DOutput[] _doutputs = new DOutput[1];

        public Tunes()
        {
            // The elements are created before Clear runs, because Clear calls a method on each
            // element and would fail on a null slot.
            _common = new CommonTunes();
            for (int i = 0; i < _diinputs.Length; i++)
            {
                _diinputs[i] = new DIInput();
            }
            for (int i = 0; i < _iinputs.Length; i++)
            {
                _iinputs[i] = new IInput();
            }
            for (int i = 0; i < _ioutputs.Length; i++)
            {
                _ioutputs[i] = new IOutput();
            }
            for (int i = 0; i < _doutputs.Length; i++)
            {
                _doutputs[i] = new DOutput();
            }
            Clear();
        }

        /// <summary>
        /// Multiplies each element's Size by the array length, which assumes every element of an
        /// array has the same size.
        /// </summary>
        public int Size { get { return _common.Size + _diinputs[0].Size * _diinputs.Length + _iinputs[0].Size * _iinputs.Length + _ioutputs[0].Size * _ioutputs.Length + _doutputs[0].Size * _doutputs.Length; } }

        public void Clear()
        {
            _common.Clear();
            for (int i = 0; i < _diinputs.Length; i++)
            {
                _diinputs[i].Clear();
            }
            for (int i = 0; i < _iinputs.Length; i++)
            {
                _iinputs[i].Clear();
            }
            for (int i = 0; i < _ioutputs.Length; i++)
            {
                _ioutputs[i].Clear();
            }
            for (int i = 0; i < _doutputs.Length; i++)
            {
                _doutputs[i].Clear();
            }
        }

        /// <summary>
        /// Reads the blocks in the same order that ToBuffer writes them. Changing the order or the
        /// array lengths changes the buffer layout.
        /// </summary>
        public int FromBuffer(byte[] buffer, int offset, ILogger logger)
        {
            int added = 0;
            try
            {
                // Each block starts where the previous one ended. If the common block returns c
                // bytes, DIInput 0 starts at offset + c; IInput 0 and 1 together take 8 bytes, and
                // IOutput 0 then takes 8 more. A child that fails logs its own error and returns a
                // short count, so every later block reads from a shifted position.
                added += _common.FromBuffer(buffer, offset + added, logger);
                for (int i = 0; i < _diinputs.Length; i++)
                {
                    added += _diinputs[i].FromBuffer(buffer, offset + added, logger);
                }
                for (int i = 0; i < _iinputs.Length; i++)
                {
                    added += _iinputs[i].FromBuffer(buffer, offset + added, logger);
                }
                for (int i = 0; i < _ioutputs.Length; i++)
                {
                    added += _ioutputs[i].FromBuffer(buffer, offset + added, logger);
                }
                for (int i = 0; i < _doutputs.Length; i++)
                {
                    added += _doutputs[i].FromBuffer(buffer, offset + added, logger);
                }
                // A length mismatch is only logged, and the byte count is still returned.
                if (added != Size)
                    logger.AddMessage(ClassError.exception_error, 0, GetType().ToString() + " unexpected length");
            }
            catch (Exception exc)
            {
                // Catches what escapes the children, which log their own errors inside themselves.
                // At that point added holds only the bytes counted before the failure.
                logger.AddMessage(ClassError.exception_error, 0, exc.Message);
            }
            return added;
        }

        /// <summary>
        /// Writes the blocks in the same order that FromBuffer reads them.
        /// </summary>
        public int ToBuffer(byte[] buffer, int offset, ILogger logger)
        {
            int added = 0;
            try
            {
                // Uses the same sequence and offsets as FromBuffer, so a buffer written here and
                // read back there restores every block. The buffer must hold at least Size bytes
                // from offset.
                added += _common.ToBuffer(buffer, offset + added, logger);
                for (int i = 0; i < _diinputs.Length; i++)
                {
                    added += _diinputs[i].ToBuffer(buffer, offset + added, logger);
                }
                for (int i = 0; i < _iinputs.Length; i++)
                {
                    added += _iinputs[i].ToBuffer(buffer, offset + added, logger);
                }
                for (int i = 0; i < _ioutputs.Length; i++)
                {
                    added += _ioutputs[i].ToBuffer(buffer, offset + added, logger);
                }
                for (int i = 0; i < _doutputs.Length; i++)
                {
                    added += _doutputs[i].ToBuffer(buffer, offset + added, logger);
                }
                if (added != Size)
                    logger.AddMessage(ClassError.exception_error, 0, GetType().ToString() + " unexpected length");
            }
            catch (Exception exc)
            {
                logger.AddMessage(ClassError.exception_error, 0, exc.Message);
            }
            return added;
        }

        /// <summary>
        /// src must have arrays at least as long as this instance's arrays.
        /// </summary>
        public void CopyFrom(Tunes src)
        {
            // Copies element by element into this instance's existing objects rather than
            // replacing them. IInput and IOutput copy their float fields, so later changes to src
            // do not show up here through those blocks.
            _common.CopyFrom(src._common);
            for (int i = 0; i < _diinputs.Length; i++)
            {
                _diinputs[i].CopyFrom(src._diinputs[i]);
            }
            for (int i = 0; i < _iinputs.Length; i++)
            {
                _iinputs[i].CopyFrom(src._iinputs[i]);
            }
            for (int i = 0; i < _ioutputs.Length; i++)
            {
                _ioutputs[i].CopyFrom(src._ioutputs[i]);
            }
            for (int i = 0; i < _doutputs.Length; i++)
            {
                _doutputs[i].CopyFrom(src._doutputs[i]);
            }
        }
    }
}
