using System;
using MELDADEX.APP.Common;

namespace MELDADEX.APP.DB
{

	/// <summary>
	/// common object.
	/// </summary>
	[Serializable]
	public abstract class dorObject : recObject
	{
		private DataRecState _recState;
		/// <summary>
		/// Bit set of up to 32 caller-defined flags, cleared whenever the state is accepted or
		/// reset.
		/// </summary>
		private int _recParam;

		/// <summary>
		/// create object.
		/// </summary>
		public dorObject()
		{
		}

		/// <summary>
		/// create helper.
		/// </summary>
		/// <param name="recState">record state</param>
		public dorObject(DataRecState recState)
		{
			_recState = recState;
		}

		/// <summary>
		/// record state.
		/// </summary>
		public DataRecState RecState
		{
			get { return _recState; }
			set { _recState = value; }
		}

		/// <summary>
		/// check for modifiers.
		/// </summary>
		public bool HasChanges()
		{
			// Only Unchanged and Detached count as no changes; every other state counts as
			// changed.
			if (_recState == DataRecState.Unchanged) return false;
			return (_recState != DataRecState.Detached);
		}

		/// <summary>
		/// register changes.
		/// </summary>
		public void RegisterChange()
		{
			// The plain overload sets bit 0, so it cannot be told apart from an explicit
			// RegisterChange(0).
			RegisterChange(0);
		}

		/// <summary>
		/// register changes with user defined parameters.
		/// </summary>
		public void RegisterChange(int bit)
		{
			// The flag bit is recorded even when the state itself is not moved.
			SetParam(bit);

			// Only Unchanged moves to Modified; any other state is kept, e.g. a Deleted record
			// stays Deleted.
			if (_recState != DataRecState.Unchanged) return;
			_recState = DataRecState.Modified;
		}

		/// <summary>
		/// accept changes state.
		/// </summary>
		public void AcceptChanges()
		{
			_recState = DataRecState.Unchanged;
			_recParam = 0;
		}

		/// <summary>
		/// reset changes state (for protected cahce zones only).
		/// </summary>
		public void ResetChanges(DataRecState state)
		{
			_recState = state;
			_recParam = 0;
		}

		/// <summary>
		/// set param (set to 1).
		/// </summary>
		public void SetParam(int bit)
		{
			SetParam(bit, true);
		}

		/// <summary>
		/// set param to custom value.
		/// </summary>
		public void SetParam(int bit, bool val)
		{
			// Bits outside 0..31 are ignored because C# masks an int shift count to five bits.
			// Without this check, bit 33 would set bit 1.
			if (bit < 0) return;
			if (bit >= 32) return;

			// Bit 31 is the sign bit, so the field may turn negative; only the bit tests matter.
			if (val == true) _recParam |= (1 << bit);
			else _recParam &= ~(1 << bit);
		}

		/// <summary>
		/// get param.
		/// </summary>
		public bool GetParam(int bit)
		{
			if (bit < 0) return false;
			if (bit >= 32) return false;

			return ((_recParam & (1 << bit)) != 0);
		}

		//---------------------

		/// <summary>
		/// clone object.
		/// </summary>
		public object Clone()
		{
			return ObjectEncoder.Clone(this);
		}
	}
}
