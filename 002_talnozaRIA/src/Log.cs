using System;
namespace talnoza.RIA {
    public static class Log{
        public static void Writte(string text){
        }
        public static void Writte(Exception e){
        }

    }
}
