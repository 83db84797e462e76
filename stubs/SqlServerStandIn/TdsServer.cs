// Stand-in for Microsoft SQL Server, for the tests and the example only: it is not SQL Server.
// It speaks the part of TDS that System.Data.SqlClient sends for plain text commands (PRELOGIN, LOGIN7,
// SQL batch, and the sp_executesql RPC of a command with int, bigint or nvarchar parameters) on 127.0.0.1,
// accepts any login, and runs each batch in one in-memory SQLite database shared by every connection.
// No encryption, other RPC, transactions or attention.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	public sealed class TdsServer : IDisposable
	{
		private enum ColumnType { Int, BigInt, Float, NVarChar, VarBinary }

		private const string _ServerName = "SqlServerStandIn";
		private static readonly Regex _regTop = new Regex(@"\bSELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
		private readonly SqliteConnection _Db = new SqliteConnection("Data Source=:memory:");
		private readonly TcpListener _Listener;

		public int Port => ((IPEndPoint)_Listener.LocalEndpoint).Port;

		/// <param name="Port">0 for any free port</param>
		/// <param name="SeedSql">SQLite statements that create the database</param>
		public TdsServer(int Port, string SeedSql)
		{
			_Db.Open();
			using (SqliteCommand cmd = new SqliteCommand(SeedSql, _Db))
				cmd.ExecuteNonQuery();

			_Listener = new TcpListener(IPAddress.Loopback, Port);
			_Listener.Start();
			_ = AcceptClientsAsync();
		}

		public void Dispose()
		{
			_Listener.Stop();
			lock (_Db)
				_Db.Dispose();
		}

		private async Task AcceptClientsAsync()
		{
			try
			{
				while (true)
				{
					TcpClient client = await _Listener.AcceptTcpClientAsync();
					_ = Task.Run(() => Serve(client));
				}
			}
			catch (SocketException)
			{
				// stopped
			}
			catch (ObjectDisposedException)
			{
				// stopped
			}
		}

		private void Serve(TcpClient Client)
		{
			using (Client)
			using (NetworkStream stream = Client.GetStream())
			{
				try
				{
					while (true)
					{
						byte[] btMessage = ReadMessage(stream, out byte btType);
						byte[] btReply = btType switch
						{
							0x12 => PreLoginReply(),
							0x10 => LoginReply(),
							0x01 => BatchReply(btMessage),
							0x03 => RpcReply(btMessage),
							_ => null
						};
						if (btReply == null)
							break;
						WriteMessage(stream, btReply);
					}
				}
				catch (IOException)
				{
					// the client went away
				}
			}
		}

		/// <returns>The body of one client message, put together from its packets up to the one marked EOM</returns>
		private static byte[] ReadMessage(Stream Stream, out byte Type)
		{
			MemoryStream msMessage = new MemoryStream();
			byte[] btHeader = new byte[8];
			do
			{
				Stream.ReadExactly(btHeader);
				byte[] btData = new byte[((btHeader[2] << 8) | btHeader[3]) - 8];
				Stream.ReadExactly(btData);
				msMessage.Write(btData);
			} while ((btHeader[1] & 0x01) == 0);

			Type = btHeader[0];
			return msMessage.ToArray();
		}

		/// <summary>Sends a reply as tabular-result packets of at most 4096 bytes, EOM on the last.</summary>
		private static void WriteMessage(Stream Stream, byte[] Message)
		{
			int intOffset = 0;
			byte btPacketID = 1;
			do
			{
				int intLength = Math.Min(4096 - 8, Message.Length - intOffset);
				bool boolLast = intOffset + intLength == Message.Length;
				Stream.Write(new byte[] { 0x04, (byte)(boolLast ? 0x01 : 0x00), (byte)((intLength + 8) >> 8), (byte)(intLength + 8), 0, 0, btPacketID++, 0 });
				Stream.Write(Message, intOffset, intLength);
				intOffset += intLength;
			} while (intOffset < Message.Length);
		}

		private static byte[] PreLoginReply()
		{
			// VERSION at 11 (6 bytes), ENCRYPTION at 17 (1 byte), terminator; then version 15.0.2000 and ENCRYPT_NOT_SUP
			return new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 };
		}

		/// <summary>
		/// Any login gets a LOGINACK whatever user, password or database it names, unlike SQL
		/// Server, which checks the login and the database before acknowledging it.
		/// </summary>
		private static byte[] LoginReply()
		{
			return Reply(bw =>
			{
				WriteToken(bw, 0xAD, bwToken =>
				{
					bwToken.Write((byte)0x01);
					bwToken.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
					WriteBVarChar(bwToken, _ServerName);
					bwToken.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
				});
				// ENVCHANGE of the SQL collation, that SqlClient writes in its nvarchar parameters
				WriteToken(bw, 0xE3, bwToken => bwToken.Write(new byte[] { 0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00 }));
				WriteDone(bw, 0x0000, 0x00, 0);
			});
		}

		private static byte[] ErrorReply(string Message)
		{
			return Reply(bw =>
			{
				WriteToken(bw, 0xAA, bwToken =>
				{
					bwToken.Write(50000);
					bwToken.Write((byte)1);
					bwToken.Write((byte)16);
					bwToken.Write((ushort)Message.Length);
					bwToken.Write(Encoding.Unicode.GetBytes(Message));
					WriteBVarChar(bwToken, _ServerName);
					WriteBVarChar(bwToken, string.Empty);
					bwToken.Write(1);
				});
				WriteDone(bw, 0x0002, 0x00, 0);
			});
		}

		private byte[] BatchReply(byte[] Message)
		{
			int intHeadersLength = BitConverter.ToInt32(Message, 0);
			return SqlReply(Encoding.Unicode.GetString(Message, intHeadersLength, Message.Length - intHeadersLength), null);
		}

		/// <summary>Runs sp_executesql (ProcID 10), as SqlClient sends a command with parameters: the statement, their declarations, then their values by name.</summary>
		private byte[] RpcReply(byte[] Message)
		{
			using (BinaryReader br = new BinaryReader(new MemoryStream(Message)))
			{
				br.ReadBytes(br.ReadInt32() - 4);
				if (br.ReadUInt16() != 0xFFFF || br.ReadUInt16() != 10)
					return ErrorReply("The stand-in runs no RPC but sp_executesql");
				br.ReadUInt16();

				List<object> listValues = new List<object>();
				List<SqliteParameter> listParameters = new List<SqliteParameter>();
				try
				{
					while (br.BaseStream.Position < Message.Length)
					{
						string strName = Encoding.Unicode.GetString(br.ReadBytes(br.ReadByte() * 2));
						br.ReadByte();
						listValues.Add(ReadValue(br));
						if (listValues.Count > 2)
							listParameters.Add(new SqliteParameter(strName, listValues[listValues.Count - 1]));
					}
				}
				catch (NotSupportedException ex)
				{
					return ErrorReply(ex.Message);
				}
				return SqlReply((string)listValues[0], listParameters);
			}
		}

		/// <returns>A parameter's value, from its TYPE_INFO and TYPE_VARBYTE</returns>
		private static object ReadValue(BinaryReader Reader)
		{
			byte btType = Reader.ReadByte();
			if (btType == 0x26)
			{
				Reader.ReadByte();
				return Reader.ReadByte() switch
				{
					0 => DBNull.Value,
					4 => Reader.ReadInt32(),
					8 => Reader.ReadInt64(),
					_ => throw new NotSupportedException("The stand-in takes no tinyint or smallint parameter")
				};
			}
			if (btType != 0xE7 || Reader.ReadUInt16() == 0xFFFF)
				throw new NotSupportedException($"The stand-in takes no parameter of TDS type 0x{btType:X2} nor nvarchar(max)");
			Reader.ReadBytes(5);
			ushort usLength = Reader.ReadUInt16();
			return usLength == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(Reader.ReadBytes(usLength));
		}

		private byte[] SqlReply(string Sql, List<SqliteParameter> Parameters)
		{
			string strSql = Sql;

			// T-SQL's TOP, written only in the outermost SELECT, is SQLite's LIMIT
			Match matTop = _regTop.Match(strSql);
			// Only the first SELECT TOP n is rewritten, and LIMIT n is appended to the end of the
			// whole text. All other T-SQL reaches SQLite as written, whereas SQL Server would run
			// it as T-SQL. For example, SELECT TOP 2 ID FROM vArticoli ORDER BY Codice DESC
			// becomes SELECT ID FROM vArticoli ORDER BY Codice DESC LIMIT 2.
			if (matTop.Success)
				strSql = _regTop.Replace(strSql, "SELECT ", 1) + " LIMIT " + matTop.Groups[1].Value;

			try
			{
				lock (_Db)
				{
					using (SqliteCommand cmd = new SqliteCommand(strSql, _Db))
					{
						if (Parameters != null)
							cmd.Parameters.AddRange(Parameters);
						using (SqliteDataReader dr = cmd.ExecuteReader())
						{
							if (dr.FieldCount == 0)
								return Reply(bw => WriteDone(bw, 0x0010, 0x00, dr.RecordsAffected));
							return ResultReply(dr);
						}
					}
				}
			}
			catch (SqliteException ex)
			{
				// Every error goes back with number 50000, class 16 and SQLite's own message (for
				// example, no such column). SQL Server gives each error its own number and
				// wording.
				return ErrorReply(ex.Message);
			}
		}

		/// <returns>COLMETADATA, the rows and DONE; the rows are read first, so that a column with no declared type takes the type of its first value</returns>
		private static byte[] ResultReply(SqliteDataReader Reader)
		{
			int intColumns = Reader.FieldCount;
			string[] strDeclared = Enumerable.Range(0, intColumns).Select(intIndex => Reader.GetDataTypeName(intIndex).ToUpperInvariant()).ToArray();
			List<object[]> listRows = new List<object[]>();
			while (Reader.Read())
			{
				object[] objValues = new object[intColumns];
				Reader.GetValues(objValues);
				listRows.Add(objValues);
			}
			ColumnType[] ctTypes = Enumerable.Range(0, intColumns).Select(intIndex => GetColumnType(strDeclared[intIndex], listRows.Select(objValues => objValues[intIndex]).ToList())).ToArray();

			return Reply(bw =>
			{
				bw.Write((byte)0x81);
				bw.Write((ushort)intColumns);
				for (int intIndex = 0; intIndex < intColumns; intIndex++)
				{
					bw.Write(0u);
					bw.Write((ushort)0x0001);
					switch (ctTypes[intIndex])
					{
						case ColumnType.Int:
						case ColumnType.BigInt:
							bw.Write(new byte[] { 0x26, (byte)(ctTypes[intIndex] == ColumnType.Int ? 4 : 8) });
							break;
						case ColumnType.Float:
							bw.Write(new byte[] { 0x6D, 0x08 });
							break;
						case ColumnType.NVarChar:
							bw.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
							break;
						default:
							bw.Write(new byte[] { 0xA5, 0x40, 0x1F });
							break;
					}
					WriteBVarChar(bw, Reader.GetName(intIndex));
				}

				foreach (object[] objValues in listRows)
				{
					bw.Write((byte)0xD1);
					for (int intIndex = 0; intIndex < intColumns; intIndex++)
						WriteValue(bw, ctTypes[intIndex], objValues[intIndex]);
				}
				WriteDone(bw, 0x0010, 0xC1, listRows.Count);
			});
		}

		private static ColumnType GetColumnType(string Declared, List<object> Values)
		{
			object objFirst = Values.FirstOrDefault(objValue => !(objValue is DBNull));
			bool IsDeclared(params string[] Names) => objFirst == null && Names.Any(Declared.Contains);

			if (Declared.Contains("BIGINT"))
				return ColumnType.BigInt;
			if (objFirst is long || IsDeclared("INT"))
				return Values.All(objValue => objValue is DBNull || (long)objValue >= int.MinValue && (long)objValue <= int.MaxValue) ? ColumnType.Int : ColumnType.BigInt;
			if (objFirst is double || IsDeclared("REAL", "FLOA", "DOUB"))
				return ColumnType.Float;
			// A ROWVERSION column is sent as varbinary holding whatever bytes were stored: one
			// byte in the test seed, and NULL in rows inserted later. SQL Server instead sets an
			// eight-byte rowversion itself on every insert and update.
			if (objFirst is byte[] || IsDeclared("BLOB", "ROWVERSION", "TIMESTAMP", "BINARY"))
				return ColumnType.VarBinary;
			return ColumnType.NVarChar;
		}

		private static void WriteValue(BinaryWriter Writer, ColumnType Type, object Value)
		{
			if (Value is DBNull)
			{
				if (Type == ColumnType.NVarChar || Type == ColumnType.VarBinary)
					Writer.Write((ushort)0xFFFF);
				else
					Writer.Write((byte)0);
				return;
			}

			switch (Type)
			{
				case ColumnType.Int:
					Writer.Write((byte)4);
					Writer.Write(Convert.ToInt32(Value));
					break;
				case ColumnType.BigInt:
					Writer.Write((byte)8);
					Writer.Write(Convert.ToInt64(Value));
					break;
				case ColumnType.Float:
					Writer.Write((byte)8);
					Writer.Write(Convert.ToDouble(Value));
					break;
				default:
					byte[] btValue = Type == ColumnType.VarBinary ? (byte[])Value : Encoding.Unicode.GetBytes(Convert.ToString(Value, CultureInfo.InvariantCulture));
					Writer.Write((ushort)btValue.Length);
					Writer.Write(btValue);
					break;
			}
		}

		private static byte[] Reply(Action<BinaryWriter> Write)
		{
			MemoryStream msReply = new MemoryStream();
			using (BinaryWriter bw = new BinaryWriter(msReply))
				Write(bw);
			return msReply.ToArray();
		}

		/// <summary>Writes a token with a two-byte length before its body.</summary>
		private static void WriteToken(BinaryWriter Writer, byte Token, Action<BinaryWriter> WriteBody)
		{
			byte[] btBody = Reply(WriteBody);
			Writer.Write(Token);
			Writer.Write((ushort)btBody.Length);
			Writer.Write(btBody);
		}

		private static void WriteDone(BinaryWriter Writer, ushort Status, ushort CurCmd, long RowCount)
		{
			Writer.Write((byte)0xFD);
			Writer.Write(Status);
			Writer.Write(CurCmd);
			Writer.Write(RowCount);
		}

		private static void WriteBVarChar(BinaryWriter Writer, string Value)
		{
			Writer.Write((byte)Value.Length);
			Writer.Write(Encoding.Unicode.GetBytes(Value));
		}
	}
}
