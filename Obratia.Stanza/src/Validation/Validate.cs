/*
 * Delegate for one rule checking an XML paragraph against captions configuration.
 */
using System.Xml.Linq;
using Obratia.Stanza.Persistence;

namespace Obratia.Stanza.Validation;

internal delegate ValidationError Validate(in ValidationContext context, XElement paragraph, CaptionsConfiguration configuration);
