using System;
using CommonNamespace;
using PeltaTo;

namespace LanvoTia.PC
{
	/// <summary>
	/// One minute, hour or daily record of the flowmeter: record counter u64, date (6 bytes), then
	/// the values of the description in its order (Narabotka, NarabotkaError i32, Vplus, Vminus
	/// double, Flow, FlowMin, FlowMax float, Errors u32), closed by the CRC-32.
	/// </summary>
	internal class ArchiveCashRecord_PC : ArchiveCashRecord
	{
		public int		_narabotkaPC;
		public int		_narabotkaError;
		public double	_vplus;
		public double	_vminus;
		public float	_flow;
		public float	_flowMin;
		public float	_flowMax;

		public override int GetFromBuffer(Byte [] buffer, int offset, ILogger logger)
		{
			int getLen = 8;

			// kept one above what the device wrote, as the ADI record does, so that a read that starts
			// at counter 0 takes the record that counts 0
			_RecordCounter = BitConverter.ToUInt64(buffer, offset) + 1;
			getLen += _chrono.FromBuffer(buffer, offset + getLen, logger);
			_narabotkaPC = BitConverter.ToInt32(buffer, offset + getLen); getLen += 4;
			_narabotkaError = BitConverter.ToInt32(buffer, offset + getLen); getLen += 4;
			_vplus = BitConverter.ToDouble(buffer, offset + getLen); getLen += 8;
			_vminus = BitConverter.ToDouble(buffer, offset + getLen); getLen += 8;
			_flow = BitConverter.ToSingle(buffer, offset + getLen); getLen += 4;
			_flowMin = BitConverter.ToSingle(buffer, offset + getLen); getLen += 4;
			_flowMax = BitConverter.ToSingle(buffer, offset + getLen); getLen += 4;
			_errors = BitConverter.ToUInt32(buffer, offset + getLen); getLen += 4;
			return getLen;
		}

		/// <summary>A value by its place in the description's archive group.</summary>
		public object GetValue(int subtype)
		{
			switch (subtype)
			{
				case 0: return _narabotkaPC;
				case 1: return _narabotkaError;
				case 2: return _vplus;
				case 3: return _vminus;
				case 4: return _flow;
				case 5: return _flowMin;
				case 6: return _flowMax;
				default: return Device_PC_Internal.PCClass.PrintSysError(_errors);
			}
		}
	}
}
