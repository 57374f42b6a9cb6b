/*
 * Holds the promotion for a template and fires onChange only when a different promotion is
 * assigned, so setting the same one again triggers no refresh.
 */
using System;
using UnityEngine;


namespace Bellanor
{
    public class PromotionTemplateData : Control
    {
        Promotion _promotion;

        public Promotion promotion
        {
            get { return _promotion; }
            set 
            {
                if (_promotion != value)
                {
                    _promotion = value;
                    Utils.Fire(onChange);
                }
            }
        }
        public  Action onChange { get; set;}


    }
}
