/*
 * Aggregate that joins non-null strings with commas: each value is stored with a trailing ", ",
 * Merge appends another group's text, and Terminate cuts the final two characters, so "a" and "b"
 * give "a, b" and no input gives NULL. Serialized state keeps at most 4000 characters.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Text;
using System.IO;
using Microsoft.SqlServer.Server;

[Serializable]
[SqlUserDefinedAggregate(
	Format.UserDefined,
	MaxByteSize = 8000,
	IsInvariantToDuplicates = false,
	IsInvariantToOrder = false,
	IsInvariantToNulls = true,
	IsNullIfEmpty = true
)]
public struct CommaJoin : IBinarySerialize
{
	private StringBuilder sb;
	public void Init()
	{
		sb = new StringBuilder();
	}
		
	public void Accumulate(SqlString Value)
	{
		if (Value.IsNull) return;
		sb.Append(Value + ", ");
    }

    public void Merge(CommaJoin Group)
	{
		sb.Append(Group.sb);
	}

	public SqlString Terminate()
	{
		if (sb.Length > 0)
			return new SqlString(sb.ToString(0, sb.Length - 2));
		else 
			return SqlString.Null;
	}

	public void Read(System.IO.BinaryReader r)
	{
		this.sb = new StringBuilder(r.ReadString());
	}

	public void Write(System.IO.BinaryWriter w)
	{
		if (sb.Length > 4000)
		{
			w.Write(sb.ToString(0, 4000));
		}
		else
		{
			w.Write(sb.ToString());
		}
	}
}
