/*
 * Declares plain data holders and enumerations for device settings, archive time ranges and
 * asynchronous archive records. The only behavior is resetting or copying public fields.
 * CIntervalDates keeps a two-entry pair of CArchProp for each archive range, plus one reset entry.
 * CItemProperties holds an item's category and numeric codes, with nested enums naming the
 * possible values.
 */
namespace Device_TV7_Internal;

/// <summary>
/// Wraps an int in a reference type, so every holder of the same instance sees changes to _value.
/// </summary>
public class RefInt
{
	public int _value;
}
public class SystemTunes
{
	public byte _reportHour;

	public byte _reportDay;
}
public class Tunes
{
	public SystemTunes _systemTunes = new SystemTunes();
}
public class CArchProp
{
	public byte day;

	public byte mon;

	public byte year;

	public byte hour;

	public byte min;

	public byte sec;

	public bool valid;

	public string strValue;

	/// <summary>
	/// Calls Clear, so a new instance already has a zero date, valid set to false and an empty
	/// strValue.
	/// </summary>
	public CArchProp()
	{
		Clear();
	}

	public void Clear()
	{
		day = 0;
		mon = 0;
		year = 0;
		hour = 0;
		min = 0;
		sec = 0;
		valid = false;
		strValue = "";
	}
}
public class CAsyncArchRec
{
	public byte day;

	public byte mon;

	public byte year;

	public byte hour;

	public byte min;

	public byte sec;

	public string strDescr;

	/// <summary>
	/// Always has two slots; Clear resets each slot to an empty string but never resizes the array.
	/// </summary>
	public string[] strValue = new string[2];

	public CAsyncArchRec()
	{
		Clear();
	}

	public void Clear()
	{
		day = 0;
		mon = 0;
		year = 0;
		hour = 0;
		min = 0;
		sec = 0;
		strDescr = "";
		for (int i = 0; i < strValue.Length; i++)
		{
			strValue[i] = "";
		}
	}
}
public class CIntervalDates
{
	public CArchProp[] Hour = new CArchProp[2];

	public CArchProp[] Daily = new CArchProp[2];

	public CArchProp[] Month = new CArchProp[2];

	public CArchProp[] Itogi = new CArchProp[2];

	public CArchProp Reset = new CArchProp();

	public CIntervalDates()
	{
		// Each slot gets its own CArchProp instance, so no entry starts null and no two entries
		// share state.
		for (int i = 0; i < 2; i++)
		{
			Hour[i] = new CArchProp();
			Daily[i] = new CArchProp();
			Month[i] = new CArchProp();
			Itogi[i] = new CArchProp();
		}
	}
}
public class CAsyncArchInfo
{
	public ushort m_MaxRecCnt;

	public ushort m_IndexToWrite;

	public ushort m_SizeOfRecord;

	public bool m_IsLoop;

	public CAsyncArchInfo()
	{
		m_MaxRecCnt = 0;
		m_IndexToWrite = 0;
		m_SizeOfRecord = 0;
		m_IsLoop = false;
	}

	/// <summary>
	/// Copies all four fields one by one; passing a null src throws NullReferenceException.
	/// </summary>
	public void CopyFrom(CAsyncArchInfo src)
	{
		m_MaxRecCnt = src.m_MaxRecCnt;
		m_IndexToWrite = src.m_IndexToWrite;
		m_SizeOfRecord = src.m_SizeOfRecord;
		m_IsLoop = src.m_IsLoop;
	}
}
public class CItemProperties
{
	public Type _type;

	public int _subtype;

	public int _bd;

	public int _unit;

	public int _unitType;

	/// <summary>
	/// Type.Size lies past every real category, and -1 lies outside every enum range; _bd keeps its
	/// default of 0.
	/// </summary>
	public CItemProperties()
	{
		_type = Type.Size;
		_subtype = -1;
		_unit = -1;
		_unitType = 0;
	}

	public enum ArchRange
	{
		hour,
		daily,
		month,
		itog,
		reset,
		/// <summary>
		/// Each nested enum ends with Size, which equals its member count: ArchRange.Size is 5,
		/// Tunes.Size is 47, Values.Size is 43 and Type.Size is 12.
		/// </summary>
		Size
	}

	public enum Async
	{
		CBD,
		Admin,
		Diagn,
		Size
	}

	public enum Common
	{
		Model,
		AV,
		PV,
		Serial,
		Size
	}

	public enum Service
	{
		TimeCorrection,
		Password,
		Size
	}

	public enum Tunes
	{
		ReportHour,
		ReportDay,
		UnitType,
		TermoSensor,
		ClockTransfer,
		UseBd2,
		ChangeType,
		AccessKeyboard,
		AccessModbus,
		Bd1Date,
		Bd2Date,
		ExtPar_UseType,
		ExtPar_KontType,
		ExtPar_UnitType,
		ExtPar_K,
		ExtPar_DPmin,
		ExtPar_DPmax,
		Wi_Scheme,
		Wi_T3,
		Wi_FT,
		Wi_TNsCtr,
		Wi_dtNsCtr,
		Wi_txType,
		Wi_txThreaty,
		Wi_PxThreaty,
		Wi_QNsCtr,
		Wi_DisbProc,
		Wi_dMNsCtr,
		Wi_taType,
		Wi_QvalueUse,
		Wi_Reverse,
		Pipe_ImpulseType,
		Pipe_K,
		Pipe_CtrlPwrFlowmeter,
		Pipe_VNsCtr,
		Pipe_Vmax,
		Pipe_Vmin,
		Pipe_Vdog,
		Pipe_tdog,
		Pipe_Pdog,
		Pipe_PSens,
		Pipe_Pmax,
		Pipe_Pp,
		Pipe_TelemetryFlowMode,
		Pipe_EmptyPipeEn,
		Pipe_EmptyPipeDD,
		Pipe_ReverseDD,
		Size
	}

	public enum Type
	{
		Connection,
		Common,
		Tunes,
		ArchRange,
		Current,
		CurrentItogi,
		HourArchive,
		DailyArchive,
		MonthArchive,
		ItogoArchive,
		AsyncArchive,
		Service,
		Size
	}

	public enum UnitType
	{
		None,
		Pipe,
		Wi,
		Size
	}

	public enum Values
	{
		Chrono,
		ExtParCurr,
		ExtPar,
		NSExtPar,
		t,
		P,
		Gv,
		Gm,
		W,
		V,
		M,
		NS,
		dt,
		tx,
		Px,
		ta,
		dM,
		Qwi,
		Q12,
		Qg,
		Wwi,
		NSwi,
		Si,
		T3,
		Ft,
		VNR,
		VOS,
		TVmin,
		TVmax,
		Tdt,
		Tnopwr,
		Terr,
		Events,
		ActiveBd,
		HardErrors,
		DiscrInputs,
		EPipeEvent,
		RPipeEvent,
		NsReverse,
		ModbusTotalCounter,
		DisplayTotalCounter,
		NoPwrCnt,
		Qsum,
		Size
	}
}
public class CModbusVarProperties
{
	public ushort m_addr;

	public ushort m_size;
}
