// Part of the stand-in for the EWS managed API: property definitions, property sets, views, search filters and results.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data {
  public abstract class PropertyDefinitionBase {
  }

  public class PropertyDefinition : PropertyDefinitionBase {
    internal PropertyDefinition(Func<Item, object> value) {
      this.Value = value;
    }
    internal Func<Item, object> Value { get; }
  }

  public class ExtendedPropertyDefinition : PropertyDefinitionBase {
    public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, string name, MapiPropertyType mapiType) {
      this.Key = propertySet + ":" + name;
    }
    // Same set and name: same property.
    internal string Key { get; }
  }

  public class ItemSchema {
    public static readonly PropertyDefinition Subject = new PropertyDefinition(i => i.Subject);
    public static readonly PropertyDefinition DateTimeCreated = new PropertyDefinition(i => i.DateTimeCreated);
    public static readonly PropertyDefinition LastModifiedTime = new PropertyDefinition(i => i.LastModifiedTime);
    public static readonly PropertyDefinition ItemClass = new PropertyDefinition(i => i.ItemClass);
    public static readonly PropertyDefinition ReminderMinutesBeforeStart = new PropertyDefinition(i => i.ReminderMinutesBeforeStart);
    public static readonly PropertyDefinition IsReminderSet = new PropertyDefinition(i => i.IsReminderSet);
    public static readonly PropertyDefinition Categories = new PropertyDefinition(i => i.Categories);
    public static readonly PropertyDefinition Importance = new PropertyDefinition(i => i.Importance);
    public static readonly PropertyDefinition Sensitivity = new PropertyDefinition(i => i.Sensitivity);
    public static readonly PropertyDefinition Body = new PropertyDefinition(i => i.Body);
    public static readonly PropertyDefinition ParentFolderId = new PropertyDefinition(i => i.ParentFolderId);
  }

  public class AppointmentSchema : ItemSchema {
    public static readonly PropertyDefinition Start = new PropertyDefinition(i => ((Appointment)i).Start);
    public static readonly PropertyDefinition End = new PropertyDefinition(i => ((Appointment)i).End);
    public static readonly PropertyDefinition Organizer = new PropertyDefinition(i => ((Appointment)i).Organizer);
    public static readonly PropertyDefinition IsAllDayEvent = new PropertyDefinition(i => ((Appointment)i).IsAllDayEvent);
    public static readonly PropertyDefinition Location = new PropertyDefinition(i => ((Appointment)i).Location);
    public static readonly PropertyDefinition AppointmentType = new PropertyDefinition(i => ((Appointment)i).AppointmentType);
    public static readonly PropertyDefinition ModifiedOccurrences = new PropertyDefinition(i => ((Appointment)i).ModifiedOccurrences);
    public static readonly PropertyDefinition DeletedOccurrences = new PropertyDefinition(i => ((Appointment)i).DeletedOccurrences);
    public static readonly PropertyDefinition Recurrence = new PropertyDefinition(i => ((Appointment)i).Recurrence);
  }

  // The store always gives every property; a set only decides the body's type.
  public class PropertySet {
    /// <summary>
    /// Both arguments are dropped, so even an IdOnly set yields an item with every property filled,
    /// where EWS would throw on reading a property it did not load.
    /// </summary>
    public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties) {
    }
    public void Add(PropertyDefinitionBase property) {
    }
    public BodyType? RequestedBodyType { get; set; }
  }

  public class ItemView {
    public ItemView(int pageSize) {
      this.PageSize = pageSize;
    }
    public int PageSize { get; }
    public int Offset { get; set; }
    public PropertySet PropertySet { get; set; }
  }

  public class FolderView {
    public FolderView(int pageSize) {
      this.PageSize = pageSize;
    }
    public int PageSize { get; }
  }

  public class FindItemsResults<T> {
    public Collection<T> Items { get; } = new Collection<T>();
    public bool MoreAvailable { get; internal set; }
  }

  /// <summary>
  /// Unlike the EWS class, this one has no public Folders collection, TotalCount or MoreAvailable;
  /// it can only be enumerated.
  /// </summary>
  public class FindFoldersResults : IEnumerable<Folder> {
    internal List<Folder> Folders = new List<Folder>();
    public IEnumerator<Folder> GetEnumerator() {
      return this.Folders.GetEnumerator();
    }
    IEnumerator IEnumerable.GetEnumerator() {
      return this.GetEnumerator();
    }
  }

  public abstract class SearchFilter {
    internal abstract bool Matches(Item item);

    public class SearchFilterCollection : SearchFilter {
      private readonly List<SearchFilter> filters = new List<SearchFilter>();
      /// <summary>
      /// The operator is not stored and every member filter must match, as And, the only operator
      /// offered here, requires.
      /// </summary>
      public SearchFilterCollection(LogicalOperator logicalOperator) {
      }
      public void Add(SearchFilter searchFilter) {
        this.filters.Add(searchFilter);
      }
      internal override bool Matches(Item item) {
        return this.filters.All(f => f.Matches(item));
      }
    }

    public abstract class RelationalFilter : SearchFilter {
      private readonly PropertyDefinition property;
      private readonly object value;
      protected RelationalFilter(PropertyDefinitionBase propertyDefinition, object value) {
        // Only schema properties work here: an ExtendedPropertyDefinition fails this cast with
        // InvalidCastException, though EWS can filter on extended properties.
        this.property = (PropertyDefinition)propertyDefinition;
        this.value = value;
      }
      protected int Compare(Item item) {
        return Comparer<object>.Default.Compare(this.property.Value(item), this.value);
      }
    }

    public class IsEqualTo : RelationalFilter {
      public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value) {
      }
      internal override bool Matches(Item item) {
        return this.Compare(item) == 0;
      }
    }

    public class IsGreaterThanOrEqualTo : RelationalFilter {
      public IsGreaterThanOrEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value) {
      }
      internal override bool Matches(Item item) {
        return this.Compare(item) >= 0;
      }
    }

    public class IsLessThanOrEqualTo : RelationalFilter {
      public IsLessThanOrEqualTo(PropertyDefinitionBase propertyDefinition, object value) : base(propertyDefinition, value) {
      }
      internal override bool Matches(Item item) {
        return this.Compare(item) <= 0;
      }
    }
  }
}
