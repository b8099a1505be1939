/*
 * One principal's category order in a view: Order as stored, OrderList its parsed ids.
 */
using System;
using System.Collections.Generic;

namespace PersonalLink.BLL.Objects
{
    public class CategoryOrderDto
    {
        public Guid ViewID { get; set; }
        public int PrincipalID { get; set; }
        public string Order { get; set; }
        public List<int> OrderList { get; set; }
    }
}
