/*
 * Resolves an object id of a given id kind to a displayable name.
 */
using System;

namespace GaltaVan.LabAssistant.Security {
    public interface ISecurityDataProvider {
        string GetObjectName( Guid objectId, ObjectIdType idType );
    }
}
