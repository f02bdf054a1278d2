/*
 * Provides small helpers that tie WinForms controls to conditions. IfThen holds a list of affected
 * items, and when Do is called and Eval passes on Observed, it runs each Apply function on each
 * item and then raises Changed. IfCheckedThenEnabled uses IfThen to enable or disable controls
 * whenever a CheckBox changes. ValueOf reads or writes a value on one of two objects, chosen by
 * Eval on a third, through delegates or through a property named in a lambda and reached by
 * reflection. MixControl is a dictionary of controls keyed by string.
 */
using talnoza.API.WinForms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Forms;



namespace talnoza.API.WinForms
{
    /// <summary>
    /// The affected items are the list's own elements, added with the usual List methods. Observed,
    /// Eval and Apply are set separately from them.
    /// </summary>
    public class IfThen<TypeObserved, TypeAffected> : List<TypeAffected>
    {
        public event EventHandler<EventArgs> Changed;
        public Func<TypeObserved, bool> Eval
        {
            get;
            set;
        }

        public List<Func<TypeAffected, object>> Apply
        {
            get;
            set;
        }
        public TypeObserved Observed
        {
            get;
            set;
        }

        public IfThen()
        {
            Apply = new List<Func<TypeAffected, object>>();
            
        }
        public IfThen(TypeObserved observed, Func<TypeObserved, bool> eval)
        {
            Observed = observed;
            Eval = eval;
            Apply = new List<Func<TypeAffected, object>>();
        }




        /// <summary>
        /// Returns without raising Changed when Apply is null or empty, or when Eval rejects
        /// Observed; a null Eval counts as true. Apply results are discarded, so the functions
        /// matter only for their side effects, and every function runs on the first item before any
        /// runs on the second.
        /// </summary>
        public void Do()
        {
            if (Apply == null)
                return;
            if (Apply.Count < 1)
                return;
            if (Eval != null)
                if(!Eval(Observed))
                    return;

            foreach (TypeAffected row in this)
            {
                foreach (Func<TypeAffected, object> func in this.Apply)
                {
                    func(row);
                }
            }
            if(Changed!=null)
                Changed(this, new EventArgs());
        }
    }

    public class IfCheckedThenEnabled : IfThen<CheckBox, Control>
    {

        List<Control> _Else;
        public List<Control> Else
        {
            get
            {
                return _Else;
            }
        }
        
        /// <summary>
        /// Apply was already created by the base parameterless constructor, so Add works here. Do
        /// is not called now, so listed controls keep their current Enabled state until the first
        /// CheckedChanged. For example, add a TextBox and uncheck the box, and the TextBox becomes
        /// disabled.
        /// </summary>
        public IfCheckedThenEnabled(CheckBox chk)
        {
            _Else = new List<Control>();
            
            Observed = chk;
            // The assignment expression yields the bool, which is returned as object to fit
            // Func<Control, object>.
            Apply.Add(c => c.Enabled = Observed.Checked);
            Observed.CheckedChanged += (sender, e) => { this.Do(); };
        }
    }

    public class MixControl : Dictionary<string, Control>
    {
        
        public MixControl() : base()
        {

        }
    }


    public class ValueOf<ValueType, EvalTypeObject, TrueTypeObject, FalseTypeObject>
    {
        public EvalTypeObject EvalObject { get; set; }
        public TrueTypeObject TrueObject { get; set; }
       
        public FalseTypeObject FalseObject { get; set; }


        public ValueOf(EvalTypeObject evalObj, TrueTypeObject trueObj, FalseTypeObject falseObj)
        { EvalObject = evalObj; TrueObject = trueObj;  FalseObject = falseObj;  }

        public Func<EvalTypeObject, bool> Eval { get; set; }
        public Func<TrueTypeObject, ValueType> TrueValue { get; set; }
        public Func<FalseTypeObject, ValueType> FalseValue { get; set; }

        public Expression<Func<TrueTypeObject, object>> TrueValueProperty { get; set; }
        public Expression<Func<FalseTypeObject, object>> FalseValueProperty { get; set; }

        /// <summary>
        /// These are filled by getTrueAccessors and getFalseAccessors just before each use, and are
        /// only overwritten when a matching accessor is found.
        /// </summary>
        MethodInfo TrueGetter;
        MethodInfo TrueSetter;

        MethodInfo FalseGetter;
        MethodInfo FalseSetter;

        /// <summary>
        /// For a reference-type property such as x =&gt; x.Text, the body is a MemberExpression.
        /// For a value-type property such as x =&gt; x.Enabled, it is a Convert UnaryExpression
        /// around one, because the lambda returns object. The member must be a property, since it
        /// is cast to PropertyInfo. GetAccessors returns only public accessors, so a non-public
        /// getter or setter is never found.
        /// </summary>
        private void getTrueAccessors()
        {
            MemberExpression member = (TrueValueProperty.Body as MemberExpression) ?? (((UnaryExpression)TrueValueProperty.Body).Operand as MemberExpression);
            
            foreach (MethodInfo method in ((PropertyInfo)member.Member).GetAccessors())
            {
                if (method.Name == "get_" + member.Member.Name)
                    TrueGetter = method;
                if (method.Name == "set_" + member.Member.Name)
                    TrueSetter = method;
            }

            
        }


        /// <summary>
        /// Performs the same lookup as getTrueAccessors, applied to FalseValueProperty and the
        /// False accessor fields.
        /// </summary>
        private void getFalseAccessors()
        {
            MemberExpression member = (FalseValueProperty.Body as MemberExpression) ?? (((UnaryExpression)FalseValueProperty.Body).Operand as MemberExpression);

            foreach (MethodInfo method in ((PropertyInfo)member.Member).GetAccessors())
            {
                if (method.Name == "get_" + member.Member.Name)
                    FalseGetter = method;
                if (method.Name == "set_" + member.Member.Name)
                    FalseSetter = method;
            }


        }

        public ValueType Value
        {
            // A null Eval gives default(ValueType). On the chosen side a delegate takes
            // precedence; otherwise the accessors are resolved by reflection on every read. The
            // unboxing cast needs the property's exact type, so a bool property must be read
            // through ValueOf<bool, ...>.
            get
            {
                if (Eval == null)
                    return default(ValueType);

                if (Eval(EvalObject))
                {
                    if (TrueValue != null)
                        return (TrueValue(TrueObject));

                    if (TrueValueProperty == null)
                        throw new Exception("No se ha establecido un mecanismo para consultar el valor del objeto");
                    getTrueAccessors();
                    if (TrueGetter == null)
                        throw new Exception("No hay un getter para el objeto");

                    return (ValueType)TrueGetter.Invoke(TrueObject, null);

                }
                else
                {
                    if (FalseValue != null)
                        return (FalseValue(FalseObject));

                    if (FalseValueProperty == null)
                        throw new Exception("No se ha establecido un mecanismo para consultar el valor del objeto");
                    getFalseAccessors();
                    if (FalseGetter == null)
                        throw new Exception("No hay un getter para el objeto");

                    return (ValueType)FalseGetter.Invoke(FalseObject, null);

                }
            }


            // Writes only through the property expressions; TrueValue and FalseValue are ignored
            // here. Both expressions are resolved and both setters must exist before Eval picks a
            // target. A read-only property on either side therefore throws, even when the other
            // side would be chosen.
            set
            {
                if (Eval == null)
                    return;

                getTrueAccessors();
                getFalseAccessors();

                if (TrueSetter == null)
                    throw new Exception("No hay un setter para el objeto en true");
                if (FalseSetter == null)
                    throw new Exception("No hay un setter para el objeto en false");

                if (Eval(EvalObject))
                {
                    
                    TrueSetter.Invoke(TrueObject, new object[] { value });

                }
                else
                {
                    FalseSetter.Invoke(FalseObject, new object[] { value });
                }
            }

        }





    }
}
