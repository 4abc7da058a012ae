using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace VelraTra
{
    /// <summary>
    /// Every method shares one DataContext. Fetched entities stay tracked by it, and each
    /// SubmitChanges flushes all pending changes, not just those made by the calling method.
    /// </summary>
    public class DataLayer<TContext> where TContext : DataContext, new()
    {
        private TContext context = new TContext();

        //Gets column name from primary key mapped.
        private string GetPrimaryKeyName<T>()
        {
            MetaType metaType = context.Mapping.GetMetaType(typeof(T));
            // SingleOrDefault throws when the entity has a composite key and yields null when no
            // member is a key.
            MetaDataMember metaKeyName = metaType.DataMembers.Where(m => m.IsPrimaryKey).SingleOrDefault();
            if (metaKeyName != null)
            {
                // This is the mapped member name, which the callers pass to GetProperty.
                return metaKeyName.Name;
            }
            return null;
        }

        //Gets primary key value.
        private object GetPrimaryKeyValue<T>(T item)
        {
            object keyValue = null;
            string keyName = GetPrimaryKeyName<T>();
            // With no mapped key the value is null.
            if (keyName != null)
            {
                Type type = typeof(T);
                PropertyInfo pioKeyValue = type.GetProperty(keyName);
                keyValue = pioKeyValue.GetValue(item, null);
            }
            return keyValue;
        }

        //Gets property value.
        private object GetValue<T>(T item, String propertyName) where T : class
        {
            Type type = typeof(T);
            PropertyInfo propertyInfo = type.GetProperty(propertyName);
            return propertyInfo.GetValue(item, null);
        }

        //Gets a item by property name and value.
        private T Get<T>(String propertyName, object propertyValue) where T : class
        {
            // Meant for key lookups. SingleOrDefault throws if more than one row matches.
            Expression<Func<T, bool>> predicate = PredicateBuilder.And<T>(propertyName, propertyValue);
            return List<T>().Where(predicate).SingleOrDefault();
        }

        //Gets a list by one property name and value.
        private List<T> GetList<T>(String propertyName, object propertyValue) where T : class
        {
            Expression<Func<T, bool>> predicate = PredicateBuilder.And<T>(propertyName, propertyValue);
            return List<T>().Where(predicate).ToList();
        }

        // Gets a list by multi property name and value
        private List<T> GetList<T>(Dictionary<String, object> dicProperty) where T : class
        {
            Expression<Func<T, bool>> predicate = PredicateBuilder.And<T>(dicProperty);
            return List<T>().Where(predicate).ToList();
        }

        //Sets value in item.
        private T SetValue<T>(T item, String propertyName, object propertyValue) where T : class
        {
            Type type = typeof(T);
            PropertyInfo propertyInfo = type.GetProperty(propertyName);
            // Changes only the in-memory object. Nothing is stored until SubmitChanges runs.
            propertyInfo.SetValue(item, propertyValue, null);
            return item;
        }

        //Checks object is existed.
        private bool Exists<T>(T item) where T : class
        {
            return context.GetTable<T>().Contains(item);
        }

        #region Public Method
        /// <summary>
        /// Updates item with new value.
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <param name="id">Id of item</param>
        /// <param name="propertyName">property name of item</param>
        /// <param name="propertyValue">property value of item</param>
        /// <returns>Entity Item</returns>
        public T Update<T>(object id, String propertyName, object propertyValue) where T : class
        {
            String keyName = GetPrimaryKeyName<T>();
            T item = Get<T>(keyName, id);
            if (item != null)
            {
                item = SetValue<T>(item, propertyName, propertyValue);
                context.SubmitChanges();
            }
            return item;
        }

        /// <summary>
        /// Updates or inserts un-lined item.
        /// </summary>
        /// <param name="item"> item</param>
        /// <returns>Entity Item</returns>
        public T InsertOrUpdate<T>(T item) where T : class
        {
            // Existing rows are updated, either through the shared context or through a fresh one.
            // All other items are inserted.
            if (Exists<T>(item))
            {
                //Update in context
                T originalState = context.GetTable<T>().GetOriginalEntityState(item);
                if (originalState != null)
                {
                    context.SubmitChanges();
                }
                //Update from other context.
                else
                {
                    using (TContext newContext = new TContext())
                    {
                        // The detached item is attached to a separate context. Refresh with
                        // KeepCurrentValues loads the database values as originals but keeps the
                        // item's values, so SubmitChanges writes the differences.
                        newContext.GetTable<T>().Attach(item);
                        newContext.Refresh(RefreshMode.KeepCurrentValues, item);
                        newContext.SubmitChanges();
                    }
                }
            }
            else
            {
                // New row, inserted through the shared context.
                context.GetTable<T>().InsertOnSubmit(item);
                context.SubmitChanges();
            }
            return item;
        }

        /// <summary>
        /// 0. Delete all column where the second column property is equal to the value.
        /// 1. Add the list item to add under the first column property, where second column property is equal to the value.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="valueFirst">Value of column first.</param>
        /// <param name="propertyNameFirst">Property name of column first.</param>
        /// <param name="propertyNameSecond">Property name of column second.</param>
        /// <param name="valueSecond">Value of column second.</param>
        public void InsertAllInOne<T>(List<object> valueFirst, String propertyNameFirst, String propertyNameSecond, object valueSecond) where T : class, new()
        {
            //Delete
            List<T> listToDelete = GetList<T>(propertyNameSecond, valueSecond);
            // ToList returns an empty list rather than null when nothing matches. In that case
            // nothing is deleted.
            if (listToDelete != null)
            {
                context.Refresh(RefreshMode.KeepCurrentValues, listToDelete);
                context.GetTable<T>().DeleteAllOnSubmit(listToDelete);
                // Deletion is submitted before the insert. If the insert then fails, the rows stay
                // deleted.
                context.SubmitChanges();
            }

            //Insert
            if (valueFirst != null)
            {
                List<T> listToInsert = new List<T>();
                // This replaces the whole set for valueSecond. With valueSecond 4 and valueFirst
                // [1,2], the table ends with exactly (1,4) and (2,4) for that value.
                foreach (var item in valueFirst)
                {
                    T newItem = new T();
                    // Each value must match the type of propertyNameFirst, or SetValue throws.
                    newItem = SetValue<T>(newItem, propertyNameFirst, item);
                    newItem = SetValue<T>(newItem, propertyNameSecond, valueSecond);

                    listToInsert.Add(newItem);
                }
                context.GetTable<T>().InsertAllOnSubmit(listToInsert);
                context.SubmitChanges();
            }
        }

        /// <summary>
        /// Provides change status column of row.
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <param name="array_id">list of id want to change</param>
        /// <param name="propertyName">property want to change.</param>
        public void LoclkUnLock<T>(List<object> array_id, String propertyName) where T : class
        {
            // Toggles a bool or bool? property: true becomes false, false becomes true, and null
            // becomes true. Other property types throw at the cast. Ids with no row are skipped,
            // and all changes go out in one submit.
            String keyName = GetPrimaryKeyName<T>();
            List<T> listItemUpdate = new List<T>();
            foreach (var item in array_id)
            {
                T RequestItem = Get<T>(keyName, item);
                if (RequestItem != null)
                {
                    object value = GetValue<T>(RequestItem, propertyName);
                    if (value != null)
                    {
                        value = !((bool)value);
                    }
                    else
                    {
                        value = true;
                    }
                    RequestItem = SetValue<T>(RequestItem, propertyName, value);
                    listItemUpdate.Add(RequestItem);
                }
            }
            context.SubmitChanges();
        }

        /// <summary>
        /// Deletes a item by property value.
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <param name="valueKey">identity value</param>
        public void Delete<T>(object valueKey) where T : class
        {
            // A key with no row is ignored. SubmitChanges still runs and flushes any other pending
            // changes.
            String keyName = GetPrimaryKeyName<T>();
            T RequestItem = Get<T>(keyName, valueKey);
            if (RequestItem != null)
            {
                context.GetTable<T>().DeleteOnSubmit(RequestItem);
            }
            context.SubmitChanges();
        }

        /// <summary>
        /// Deletes all item in Table.
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <param name="array_id">list of id want to delete</param>
        public void Delete<T>(List<object> array_id) where T : class
        {
            String keyName = GetPrimaryKeyName<T>();
            List<T> list = new List<T>();
            foreach (var item in array_id)
            {
                T RequestItem = Get<T>(keyName, item);
                // Get returns the context's tracked instance, so duplicate ids resolve to the same
                // object and are queued for deletion only once.
                if (RequestItem != null && !list.Contains(RequestItem))
                {
                    list.Add(RequestItem);
                }
            }
            context.GetTable<T>().DeleteAllOnSubmit(list);
            context.SubmitChanges();
        }

        /// <summary>
        /// List record of table.
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <returns></returns>
        public IQueryable<T> List<T>() where T : class
        {
            // Deferred query. It executes when enumerated and needs the context to still be alive.
            return context.GetTable<T>().AsQueryable();
        }

        /// <summary>
        /// List record of table with paging, condition query, sort field, field want to get.
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <param name="page">index of page</param>
        /// <param name="pageSize">number of record</param>
        /// <param name="predicate">condition query by lambda expression</param>
        /// <param name="sort">sort field</param>
        /// <param name="selector">field want to get.</param>
        /// <returns></returns>
        public IList<object> List<T>(int? page, int? pageSize, Expression<Func<T, bool>> predicate, Expression<Func<T, object>> sort, Expression<Func<T, object>> selector) where T : class
        {
            IQueryable<T> items = context.GetTable<T>().AsQueryable();
            if (predicate != null)
            {
                items = items.Where(predicate);
            }
            if (sort != null)
            {
                items = items.OrderBy(sort);
            }
            if (page != null && pageSize != null)
            {
                // page is 1-based: page 3 with pageSize 10 skips 20 rows and takes 10.
                items = items.Skip(((int)page - 1) * (int)pageSize).Take((int)pageSize);
            }
            if (selector != null)
            {
                return items.Select(selector).ToList<object>();
            }
            return items.ToList<object>();
        }

        /// <summary>
        /// Gets item include only fields set.
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <param name="predicate">condition query by lambda expression</param>
        /// <param name="selector">field want to get.</param>
        /// <returns></returns>
        public object Get<T>(Expression<Func<T, bool>> predicate, Expression<Func<T, object>> selector) where T : class
        {
            // Throws if the predicate matches more than one row.
            return List<T>().Where(predicate).Select(selector).SingleOrDefault();
        }

        /// <summary>
        /// Gets item include only fields set.
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <param name="predicate">condition query by lambda expression</param>
        /// <returns></returns>
        public T Get<T>(Expression<Func<T, bool>> predicate) where T : class
        {
            return List<T>().Where(predicate).SingleOrDefault();
        }
        #endregion

        #region Protect Method
        /// <summary>
        /// Updates or inserts un-lined item from other context.
        /// Insert into table, matching item with list item child of this item it that table.
        /// Provide mode as recursive.
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <param name="item">item</param>
        /// <param name="parentName"></param>
        /// <returns>Entity Item</returns>
        public T InsertOrUpdateRecursive<T>(T item, String parentName) where T : class
        {
            // Updates a row in a tree. If its parent changes, its direct children are moved to its
            // previous parent. An item whose new parent is its own key is neither updated nor
            // inserted.
            String keyName = GetPrimaryKeyName<T>();
            object keyValue = GetPrimaryKeyValue<T>(item);

            object parentFromDatabase = null;
            object parentFromClient = null;
            T oldItem = Get<T>(keyName, keyValue);
            if (oldItem != null)
            {
                parentFromDatabase = GetValue<T>(oldItem, parentName);
                parentFromClient = GetValue(item, parentName);
                if (!keyValue.Equals(parentFromClient))
                {
                    // Root items, whose stored parent is null, keep their children.
                    if (parentFromDatabase != null && !parentFromDatabase.Equals(parentFromClient))
                    {
                        // Example: item 5 moves from parent 2 to parent 9, so every child of 5
                        // gets parent 2.
                        List<T> listCurrent = GetList<T>(parentName, keyValue);
                        foreach (var currentItem in listCurrent)
                        {
                            SetValue<T>(currentItem, parentName, parentFromDatabase);
                        }
                        context.Refresh(RefreshMode.KeepCurrentValues, listCurrent);
                        context.SubmitChanges();
                    }

                    // Written through a separate context, the same way as in InsertOrUpdate.
                    using (TContext newContext = new TContext())
                    {
                        newContext.GetTable<T>().Attach(item);
                        newContext.Refresh(RefreshMode.KeepCurrentValues, item);
                        newContext.SubmitChanges();
                    }
                }
            }
            else
            {
                // No row has this key, so the item is inserted and no other rows change.
                context.GetTable<T>().InsertOnSubmit(item);
                context.SubmitChanges();
            }
            return item;
        }

        /// <summary>
        /// Gets tree by child
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <param name="valueKey">identity value</param>
        /// <param name="fielParentName">property name want get.</param>
        /// <param name="fielTitle">property name want get.</param>
        /// <returns></returns>
        protected Dictionary<object, object> TreeReverse<T>(Object valueKey, String fielParentName, String fielTitle) where T : class
        {
            // Collects key and title pairs from valueKey up through its parents, then reverses
            // them so the top ancestor comes first.
            Dictionary<object, object> resultDictionary = new Dictionary<object, object>();
            Dictionary<object, object> dic = new Dictionary<object, object>();

            String keyName = GetPrimaryKeyName<T>();

            Action<T> AddWithParents = null;
            AddWithParents = o =>
            {
                if (o != null)
                {
                    object keyItem = GetValue(o, keyName);
                    object title = GetValue(o, fielTitle);
                    object parentId = GetValue(o, fielParentName);

                    // Skipping keys already seen ends the walk if the parent links form a cycle.
                    if (!dic.Keys.Contains(keyItem))
                    {
                        dic.Add(keyItem, title);
                        // A parent id with no matching row yields null, which ends the recursion.
                        T parent = Get<T>(keyName, parentId);
                        AddWithParents(parent);
                    }
                }
            };

            T currItem = Get<T>(keyName, valueKey);
            if (currItem != null)
            {
                AddWithParents(currItem);
            }

            // Example: 7 has parent 3, and 3 has parent 1. The walk gives 7, 3, 1 and the result
            // is 1, 3, 7.
            foreach (KeyValuePair<object, object> item in dic.Reverse())
            {
                resultDictionary.Add(item.Key, item.Value);
            }
            return resultDictionary;
        }

        /// <summary>
        /// Deletes a item by property value.
        /// Delete child list of A column if exists child for A. Recursive.
        /// </summary>
        /// <typeparam name="T">Entity Per Table</typeparam>
        /// <param name="array_id">list of id want to delete</param>
        /// <param name="parentName">property name want get.</param>
        protected void DeleteRecursive<T>(List<object> array_id, String parentName) where T : class
        {
            String keyName = GetPrimaryKeyName<T>();
            List<T> list = new List<T>();
            // Ids with no row are skipped. Descendants are queued before the item itself, and
            // everything is submitted at once.
            foreach (var item in array_id)
            {
                T RequestItem = Get<T>(keyName, item);

                if (RequestItem != null)
                {
                    List<T> childList = GetList<T>(parentName, item);

                    Action<IList<T>> Recursive = null;
                    Recursive = lst =>
                    {
                        foreach (var childItem in lst)
                        {
                            object childItemId = GetPrimaryKeyValue<T>(childItem);
                            List<T> childOfChildList = GetList<T>(parentName, childItemId);

                            // The shared list also serves as the visited set, so cycles and
                            // overlapping subtrees are handled once.
                            if (!list.Contains(childItem))
                            {
                                list.Add(childItem);
                                Recursive(childOfChildList);
                            }
                        }
                    };

                    Recursive(childList);

                    if (!list.Contains(RequestItem))
                    {
                        list.Add(RequestItem);
                    }
                }
            }
            context.GetTable<T>().DeleteAllOnSubmit(list);
            context.Refresh(RefreshMode.KeepCurrentValues, list);
            context.SubmitChanges();
        }
        #endregion
    }
}
