/*
 * Property bags for the static hotel description reply: images, amenity groups, description and
 * policy paragraphs, building facts, electricity, region and extension fields. Several policy
 * categories are empty classes or untyped lists, so only their presence or entry count is kept,
 * not their contents. Nullable numbers keep an omitted value apart from zero.
 */
using System.Collections.Generic;

namespace HotelSources
{
    public class AmenityGroup
    {
        /// <summary>
        /// Amenities are plain strings grouped under group_name.
        /// </summary>
        public List<string> amenities { get; set; }
        public string group_name { get; set; }
    }

    /// <summary>
    /// The hotel/info reply's body; image URLs hold "{size}" in place of the picture size.
    /// </summary>
    public class Data
    {
        public List<string> images { get; set; }
        public List<AmenityGroup> amenity_groups { get; set; }
    }

    /// <summary>
    /// ChildrenMeal, Deposit, ExtraBed, Meal, Parking and Pet have no properties, so lists of them
    /// keep only how many entries the reply had.
    /// </summary>
    public class ChildrenMeal
    {
    }

    public class Deposit
    {
    }

    public class ExtraBed
    {
    }

    public class Meal
    {
    }

    public class Parking
    {
    }

    public class Pet
    {
    }

    public class DescriptionStruct
    {
        public List<string> paragraphs { get; set; }
        /// <summary>
        /// title is typed object here but string in PolicyStruct, so this one needs a cast before
        /// it can be used as text.
        /// </summary>
        public object title { get; set; }
    }

    public class Electricity
    {
        public List<int> frequency { get; set; }
        public List<string> sockets { get; set; }
        public List<int> voltage { get; set; }
    }

    public class Facts
    {
        public Electricity electricity { get; set; }
        /// <summary>
        /// Nullable ints, so a fact the reply leaves out stays null rather than reading as zero.
        /// </summary>
        public int? floors_number { get; set; }
        public int? rooms_number { get; set; }
        public int? year_built { get; set; }
        public int? year_renovated { get; set; }
    }

    public class NoShow
    {
        public string availability { get; set; }
        public string day_period { get; set; }
        /// <summary>
        /// time is untyped, unlike the string availability and day_period beside it.
        /// </summary>
        public object time { get; set; }
    }

    public class Visa
    {
        public string visa_support { get; set; }
    }

    public class MetapolicyStruct
    {
        public List<object> add_fee { get; set; }
        public List<object> check_in_check_out { get; set; }
        public List<object> children { get; set; }
        public List<ChildrenMeal> children_meal { get; set; }
        public List<object> cot { get; set; }
        public List<Deposit> deposit { get; set; }
        public List<ExtraBed> extra_bed { get; set; }
        public List<object> internet { get; set; }
        public List<Meal> meal { get; set; }
        public NoShow no_show { get; set; }
        public List<Parking> parking { get; set; }
        public List<Pet> pets { get; set; }
        public List<object> shuttle { get; set; }
        public Visa visa { get; set; }
    }

    public class PolicyStruct
    {
        public List<string> paragraphs { get; set; }
        public string title { get; set; }
    }

    public class Region
    {
        public string country_code { get; set; }
        public string iata { get; set; }
        /// <summary>
        /// Nullable, so a missing region id stays null instead of becoming 0.
        /// </summary>
        public int? id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
    }

    public class RgExt
    {
        public int? bathroom { get; set; }
        public int? bedding { get; set; }
        public int? capacity { get; set; }
        public int? @class { get; set; }
        public int? club { get; set; }
        public int? family { get; set; }
        public int? quality { get; set; }
        public int? sex { get; set; }
    }
}
