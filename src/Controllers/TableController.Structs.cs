/*
 * Declares two plain data structs nested in the table controller: an id with a checked byte, and a
 * numbered column with name, position, heading and width.
 */
using System.Net.Http;
using System.Web.Http;
using Jil;
using TLibs;
using TWebApi;
using MySql.Data.MySqlClient;
using ExcelDataReader;
namespace PayrollServer.Controllers
{
	public partial class TableController : ApiController
	{
		public struct IdCheckedRec
		{
			public uint Id;
			public byte Checked;
		}
		public struct NoNamePosition
		{
			public byte No;
			public string Name;
			public string Position;
			public string Heading;
			public ushort Width;
		}
	}
}
