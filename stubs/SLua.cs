// Stand-in for SLua, the game's Lua binding: a small replacement that hands on to the MoonSharp interpreter.
using System;
using MoonSharp.Interpreter;

namespace SLua
{
	[AttributeUsage(AttributeTargets.Class)]
	public class CustomLuaClassAttribute : Attribute
	{
	}

	public class LuaState
	{
		internal readonly Script mScript = new Script();

		public LuaState()
		{
			// As SLua does, Lua's print goes to the engine's log.
			mScript.Options.DebugPrint = (string text) => UnityEngine.Debug.Log(text);
		}

		public object doString(string chunk)
		{
			return LuaTable.ToObject(this, mScript.DoString(chunk));
		}

		// A global by its dotted name, such as "sdk_action.OnLogout"; null when there is none.
		public object this[string path]
		{
			get
			{
				DynValue value = DynValue.NewTable(mScript.Globals);
				foreach (string key in path.Split('.'))
				{
					value = value.Type == DataType.Table ? value.Table.Get(key) : DynValue.Nil;
				}
				return LuaTable.ToObject(this, value);
			}
		}
	}

	public class LuaTable
	{
		private readonly LuaState mState;
		private readonly Table mTable;

		public LuaTable(LuaState state) : this(state, new Table(state.mScript))
		{
		}

		private LuaTable(LuaState state, Table table)
		{
			mState = state;
			mTable = table;
		}

		public object this[string key]
		{
			get { return ToObject(mState, mTable.Get(key)); }
			set { mTable.Set(key, ToValue(mState, value)); }
		}

		internal static DynValue ToValue(LuaState state, object value)
		{
			LuaTable table = value as LuaTable;
			return table != null ? DynValue.NewTable(table.mTable) : DynValue.FromObject(state.mScript, value);
		}

		internal static object ToObject(LuaState state, DynValue value)
		{
			switch (value.Type)
			{
				case DataType.Table: return new LuaTable(state, value.Table);
				case DataType.Function: return new LuaFunction(state, value);
				default: return value.ToObject();
			}
		}
	}

	public class LuaFunction
	{
		private readonly LuaState mState;
		private readonly DynValue mFunction;

		internal LuaFunction(LuaState state, DynValue function)
		{
			mState = state;
			mFunction = function;
		}

		public object call(params object[] args)
		{
			DynValue[] values = Array.ConvertAll(args, arg => LuaTable.ToValue(mState, arg));
			return LuaTable.ToObject(mState, mState.mScript.Call(mFunction, values));
		}
	}
}
