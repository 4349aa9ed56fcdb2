using Microsoft.Extensions.Logging;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Obratia.Stanza.Ttml;

namespace Obratia.Stanza.Migrations.DataMigrations;

/// <summary>
/// Changes the id of TTML paragraphs from a GUID to a base-64 encoded uint32
/// </summary>
/// <remarks>
/// This "data migration" runs after the associated migration processes all new database tables.
/// It finds all TTML docs in the database and rewrites their paragraph Ids to contain base-64
/// encoded uint32 instead of the old guids.
/// </remarks>
internal static class _20220721121525_ChangeCaptionIdsFromGuidToBase64EncodedUint32
{
	public static void Migrate(ILogger logger, DbConnection dbConnection)
	{
		dbConnection.Open();

		using DbCommand queryTtmlCommand = dbConnection.CreateCommand();
		queryTtmlCommand.CommandText = "SELECT Id, ProjectId, Name, Ttml FROM Programs;";

		using DbCommand updateTtmlCommand = dbConnection.CreateCommand();
		updateTtmlCommand.CommandText = "UPDATE Programs SET Ttml = @Ttml WHERE Id = @Id";

		var updateTtmlCommandIdParameter = updateTtmlCommand.CreateParameter();
		updateTtmlCommandIdParameter.DbType = DbType.Guid;
		updateTtmlCommandIdParameter.ParameterName = "@Id";
		updateTtmlCommand.Parameters.Add(updateTtmlCommandIdParameter);

		var updateTtmlCommandTtmlParameter = updateTtmlCommand.CreateParameter();
		updateTtmlCommandTtmlParameter.DbType = DbType.String;
		updateTtmlCommandTtmlParameter.ParameterName = "@Ttml";
		updateTtmlCommand.Parameters.Add(updateTtmlCommandTtmlParameter);

		using DbCommand deleteCommand = dbConnection.CreateCommand();
		deleteCommand.CommandText = "DELETE FROM Programs WHERE Id = @Id";

		var deleteCommandIdParameter = deleteCommand.CreateParameter();
		deleteCommandIdParameter.DbType = DbType.Guid;
		deleteCommandIdParameter.ParameterName = "@Id";
		deleteCommand.Parameters.Add(deleteCommandIdParameter);

		using DbDataReader reader = queryTtmlCommand.ExecuteReader();

		while (reader.Read())
		{
			var id = reader.GetString("Id");
			var projectId = reader.GetString("ProjectId");
			var programName = reader.GetString("Name");
			var ttmlString = reader.GetString("Ttml");

			XDocument ttmlDoc;

			try
			{
				ttmlDoc = XDocument.Parse(ttmlString);
			}
			catch (XmlException)
			{
				logger.LogError("Could not parse ttml of program '{ProgramName}' (Id: {ProgramId}, ProjectId: {ProjectId}). Removing program",
					programName, id, projectId);

				deleteCommand.Parameters["@Id"].Value = id;
				deleteCommand.ExecuteNonQuery();

				continue;
			}

			var tt = ttmlDoc.Element(TtmlNamespaces.Ttml + "tt") ?? throw new Exception("<tt> element expected");
			var body = tt.Element(TtmlNamespaces.Ttml + "body") ?? throw new Exception("<body> element expected");
			var div = body.Elements(TtmlNamespaces.Ttml + "div").FirstOrDefault() ?? throw new Exception("<div> element expected");
			var paragraphs = div.Elements(TtmlNamespaces.Ttml + "p").ToList();

			foreach (var paragraph in paragraphs)
			{
				var guidAttribute = paragraph.Attribute("id");

				if (guidAttribute == null)
				{
					// There's no guid
					paragraph.SetAttributeValue("id", ParagraphId.New().ToString());
					continue;
				}

				if (guidAttribute.Value.Length == 6)
				{
					// This is assumed to be a good Base64 paragraph Id
					continue;
				}
				else if (guidAttribute.Value.Length == 36)
				{
					// This is assumed to be a GUID
					var guidValue = Guid.Parse(guidAttribute.Value);
					ParagraphId paragraphId = guidValue; // Uses implicit operator
					paragraph.SetAttributeValue("id", paragraphId.ToString());
					continue;
				}
				else
				{
					// This is a bad ID. Reset it
					paragraph.SetAttributeValue("id", ParagraphId.New().ToString());
					continue;
				}
			}

			updateTtmlCommand.Parameters["@Id"].Value = id;
			updateTtmlCommand.Parameters["@Ttml"].Value = ttmlDoc.ToString();
			updateTtmlCommand.ExecuteNonQuery();
		}
	}
}
