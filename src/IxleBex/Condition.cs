/*
 * Evaluates a tree of conditions against a firmware revision and a parameter list. Each node
 * combines its firmware-revision requirements, setting requirements and child conditions by AND,
 * OR or NOT, and recurses into children through the same method. A node with a null or
 * unrecognized Type counts as satisfied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace IxleBex
{
    internal class Condition
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public List<RequiredFwRev> RequiredFwRevList { get; set; }
        public List<RequiredSetting> RequiredSettingList { get; set; }
        public List<Condition> SubConditionList { get; set; }

        public bool IsSatisfied(Version fwRev, List<Parameter> paramList)
        {
            // A null Type returns true without looking at any of the lists.
            if(Type is null)
                return true;
            else if(Type == "AND")
            {
                // AND needs every entry in every non-null list to pass. The first failure returns
                // false, so later lists and children are never evaluated. Null or empty lists add
                // nothing, so an AND whose lists are all empty is true.
                if(RequiredFwRevList is not null)
                    foreach(var requiredFwRev in RequiredFwRevList)
                        if(!requiredFwRev.IsSatisfied(fwRev))
                            return false;
                
                if(RequiredSettingList is not null)
                    foreach(var requiredSetting in RequiredSettingList)
                        if(!requiredSetting.IsSatisfied(paramList))
                            return false;
                
                if(SubConditionList is not null)
                    foreach(var condition in SubConditionList)
                        if(!condition.IsSatisfied(fwRev, paramList))
                            return false;
                
                return true;
            }
            else if(Type == "OR")
            {
                // OR returns true on the first passing entry, checking firmware revisions, then
                // settings, then children. If nothing passes, including when every list is null or
                // empty, the result is false.
                if(RequiredFwRevList is not null)
                    foreach(var requiredFwRev in RequiredFwRevList)
                        if(requiredFwRev.IsSatisfied(fwRev))
                            return true;
                
                if(RequiredSettingList is not null)
                    foreach(var requiredSetting in RequiredSettingList)
                        if(requiredSetting.IsSatisfied(paramList))
                            return true;

                if(SubConditionList is not null)
                    foreach(var condition in SubConditionList)
                        if(condition.IsSatisfied(fwRev, paramList))
                            return true;
                
                return false;
            }
            else if(Type == "NOT")
            {
                // NOT negates just the first entry of the first non-empty list, taken in the order
                // firmware, settings, children, and ignores the rest. For example, an empty
                // firmware list with settings [s1, s2] returns the negation of s1's result.
                if(RequiredFwRevList is not null && RequiredFwRevList.Count > 0)
                    return !RequiredFwRevList.FirstOrDefault().IsSatisfied(fwRev);
                else if(RequiredSettingList is not null && RequiredSettingList.Count > 0)
                    return !RequiredSettingList.FirstOrDefault().IsSatisfied(paramList);
                else if(SubConditionList is not null && SubConditionList.Count > 0)
                    return !SubConditionList.FirstOrDefault().IsSatisfied(fwRev, paramList);
            }

            // Reached for an unknown Type and for a NOT whose lists are all null or empty, and
            // both count as satisfied.
            return true;
        }

    }
}
