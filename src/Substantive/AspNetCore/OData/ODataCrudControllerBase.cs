using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.OData.Deltas;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Routing.Controllers;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Substantive.ComponentModel.Attributes;

namespace Substantive.AspNetCore.OData
{
    /// <summary>
    /// Generic ODATA controller for CRUD methods to an EF entity set.  Service code can inherit
    /// this class and set appropriate controls for authorization on methods, however, overriding
    /// should not be necessary in most cases.
    /// </summary>
    /// <typeparam name="TEntity">The data model entity type for this set of operations</typeparam>
    /// <typeparam name="TDbContext">The type for the database context that supports the entity</typeparam>
    public abstract class ODataCrudControllerBase<TEntity, TDbContext> : ODataController
        where TEntity : class
        where TDbContext : DbContext
    {
        /// <summary>
        /// The DB context for resolving entities
        /// </summary>
        protected readonly TDbContext Context;

        /// <summary>
        /// Construct the controller
        /// </summary>
        /// <param name="dbContext">The DB context for resolving entities</param>
        protected ODataCrudControllerBase(TDbContext dbContext)
        {
            this.Context = dbContext;
        }

        /// <summary>
        /// Gets an IQueryable&lt;<typeparamref name="TEntity"/>> representing available entities.
        /// </summary>
        [HttpGet, EnableQuery(MaxExpansionDepth = 1, PageSize = 100)]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesDefaultResponseType(typeof(ApiErrorJsonResponse<ProblemDetails>))]
        public virtual ActionResult<IQueryable<TEntity>> Get()
        {
            // The query is returned unexecuted so EnableQuery can apply filters, expansion to one
            // level and a page size of 100 in the database.
            return this.Ok(this.Context.Set<TEntity>().AsQueryable());
        }

        /// <summary>
        /// Fetch a particular entity by a unique key
        /// </summary>
        /// <param name="key">The entity's UUID</param>
        /// <returns>HTTP results</returns>
        [HttpGet("{key}"), EnableQuery(MaxExpansionDepth = 1)]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesDefaultResponseType(typeof(ApiErrorJsonResponse<ProblemDetails>))]
        public virtual async Task<ActionResult<TEntity>> Get(System.Guid key)
        {
            // FindAsync checks entities already tracked by this context before querying; a missing
            // key yields null and a 404.
            var result = await this.Context.Set<TEntity>().FindAsync(new object[] { key }, this.HttpContext.RequestAborted).ConfigureAwait(false);
            if (object.ReferenceEquals(result, null))
            {
                return this.NotFound();
            }
            return this.Ok(result);
        }

        /// <summary>
        /// Create an entity
        /// </summary>
        /// <param name="entity">The model entity as modified from JSON response</param>
        /// <returns>HTTP response to the create action</returns>
        [HttpPost]
        [ProducesResponseType(StatusCodes.Status201Created)]
        [ProducesDefaultResponseType(typeof(ApiErrorJsonResponse<ProblemDetails>))]
        public virtual async Task<ActionResult<TEntity>> Post([FromBody] TEntity entity)
        {
            this.Context.Add(entity);
            await this.Context.SaveChangesAsync(this.HttpContext.RequestAborted).ConfigureAwait(false);

            // The entity is returned after saving so any values set by the database on insert
            // appear in the response.
            return this.Created(entity);
        }

        /// <summary>
        /// Update a model entity via ODATA PUT
        /// </summary>
        /// <param name="key">The UUID to send updates to</param>
        /// <param name="updatedEntity">The model entity as modified from JSON response</param>
        /// <returns>HTTP response to the update action</returns>
        [HttpPut("{key}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesDefaultResponseType(typeof(ApiErrorJsonResponse<ProblemDetails>))]
        public virtual async Task<ActionResult<TEntity>> Put(System.Guid key, [FromBody] TEntity updatedEntity)
        {
            var entity = await this.Context.Set<TEntity>().FindAsync(new object[] { key }, this.HttpContext.RequestAborted).ConfigureAwait(false);
            if (object.ReferenceEquals(entity, null))
            {
                return this.NotFound();
            }
            var lockedValues = GetLockedValues(entity);
            UpdateModelToEntity(updatedEntity, entity);
            // Copy overwrites every property with the request body, so locked values are read
            // before the copy and written back after it; reading them after the copy would return
            // the client's values instead.
            foreach (var locked in lockedValues)
            {
                // Property is marked as not updatable, so keep its stored value
                locked.Key.SetValue(entity, locked.Value);
            }
            // Marks the whole row modified so every column is written, including ones whose values
            // match what was loaded.
            this.Context.Entry(entity).State = EntityState.Modified;
            await this.Context.SaveChangesAsync(this.HttpContext.RequestAborted).ConfigureAwait(false);
            return this.Updated(entity);
        }

        /// <summary>
        /// Update a model entity via ODATA PATCH
        /// </summary>
        /// <param name="key">The UUID to send updates to</param>
        /// <param name="updatedEntity">The model delta entity as modified from JSON response</param>
        /// <returns>HTTP response to the update action</returns>
        [HttpPatch("{key}")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesDefaultResponseType(typeof(ApiErrorJsonResponse<ProblemDetails>))]
        public virtual async Task<ActionResult<TEntity>> Patch(System.Guid key, Delta<TEntity> updatedEntity)
        {
            var entity = await this.Context.Set<TEntity>().FindAsync(new object[] { key }, this.HttpContext.RequestAborted).ConfigureAwait(false);
            if (object.ReferenceEquals(entity, null))
            {
                return this.NotFound();
            }
            PatchEntity(updatedEntity, entity);
            await this.Context.SaveChangesAsync(this.HttpContext.RequestAborted).ConfigureAwait(false);
            return this.Updated(entity);
        }

        /// <summary>
        /// Delete an entity
        /// </summary>
        /// <param name="key">The UUID to delete</param>
        /// <returns>HTTP response to the delete action</returns>
        [HttpDelete("{key}")]
        [ProducesResponseType(StatusCodes.Status204NoContent)]
        [ProducesResponseType(StatusCodes.Status404NotFound)]
        [ProducesDefaultResponseType(typeof(ApiErrorJsonResponse<ProblemDetails>))]
        public virtual async Task<ActionResult> Delete(System.Guid key)
        {
            var entity = await this.Context.Set<TEntity>().FindAsync(new object[] { key }, this.HttpContext.RequestAborted).ConfigureAwait(false);
            if (object.ReferenceEquals(entity, null))
            {
                return NotFound();
            }
            // Remove only marks the entity; the row is deleted when SaveChangesAsync runs, and
            // cancellation of the request can stop that save.
            Context.Set<TEntity>().Remove(entity);
            await this.Context.SaveChangesAsync(this.HttpContext.RequestAborted).ConfigureAwait(false);
            return NoContent();
        }

        /// <summary>
        /// Overrides decide which fields a PUT may replace; locked properties are restored
        /// afterwards whatever this copies.
        /// </summary>
        protected virtual void UpdateModelToEntity(TEntity source, TEntity target)
        {
            source.Copy(target);
        }

        /// <summary>
        /// Takes a snapshot of every readable, writable, non-indexed property whose locked
        /// attribute has Value true, paired with its value at the time of the call; indexers are
        /// excluded because GetValue would need index arguments.
        /// </summary>
        private static List<KeyValuePair<PropertyInfo, object>> GetLockedValues(TEntity entity)
        {
            return typeof(TEntity).GetProperties()
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                    && p.GetCustomAttributes(typeof(ODataNotUpdateAttribute), false).FirstOrDefault() is ODataNotUpdateAttribute attr && attr.Value)
                .Select(p => new KeyValuePair<PropertyInfo, object>(p, p.GetValue(entity)))
                .ToList();
        }

        /// <summary>
        /// Unlike Put, locked values are handled on the delta before it is applied, so the entity
        /// never holds a client-supplied locked value.
        /// </summary>
        private static void PatchEntity(Delta<TEntity> deltaEntity, TEntity entity)
        {
            var changedProps = deltaEntity.GetChangedPropertyNames();
            foreach (var propertyName in changedProps)
            {
                // A changed name that matches no public property of the entity type gets no lock
                // check and is left to Patch as sent.
                var propInfo = typeof(TEntity).GetProperty(propertyName);
                if (!object.ReferenceEquals(propInfo, null))
                {
                    // Only a locked attribute whose Value is true counts; a property marked with
                    // Value false can be patched like any other.
                    if (propInfo.GetCustomAttributes(typeof(ODataNotUpdateAttribute), false).FirstOrDefault() is ODataNotUpdateAttribute odataAttr && odataAttr.Value)
                    {
                        // Property is marked as not updatable, so enforce its current value on the delta
                        var current = propInfo.GetValue(entity);
                        // Changed properties are overwritten with the stored value rather than
                        // removed from the delta, so Patch still visits them but leaves the entity
                        // as it was.
                        deltaEntity.TrySetPropertyValue(propertyName, current);
                    }
                }
            }
            // Only properties named in the delta are written; omitted properties keep their stored
            // values, unlike Put, which replaces everything.
            deltaEntity.Patch(entity);
        }

    }
}
