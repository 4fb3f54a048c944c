/*
 * Wraps an optional value. HasValue records whether one was given, Some returns it or throws when
 * the wrapper is empty, and None or default(Maybe<T>) give the empty case.
 */
using System;

namespace CalsaLin
{
    public struct Maybe<T>
    {
        public bool HasValue { get; private set; }
        private readonly T _value;
        public T Some
        {
            get
            {
                if ( !HasValue )
                    throw new Exception("in Maybe -> Value is null");
                return _value;
            }
        }
        public static Maybe<T> None => new Maybe<T>(default!, false);

        //implicit: conversion that does not lose data and will be handled by compiler
        public static implicit operator Maybe<T>( T value )
        {
            // A null T still converts to a Maybe with HasValue true, since no check is made.
            return new Maybe<T>(value);
        }
        public Maybe( T value )
        {
            this._value = value;
            HasValue = true;
        }

        Maybe( T value, bool dummy )
        {
            this._value = default!; 
            HasValue = false;
        }
    }
}
