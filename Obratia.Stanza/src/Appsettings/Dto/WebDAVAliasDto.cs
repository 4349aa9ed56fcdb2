/*
 * Alias data fixed to the WebDAV type, adding no fields of its own.
 */
using System;
using Obratia.Glimpse.Locations.Aliases;

namespace Obratia.Stanza.Appsettings.Dto;

public class WebDAVAliasDto : AliasDto
{
    public override AliasType Type => AliasType.WebDAV;
}
