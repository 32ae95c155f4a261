/*
 * Holds the shared chat history as one JSON text, which starts with an empty messages object; only
 * writes take the lock.
 */
namespace Alpha4;

public static class Messages {
    private static object _lock = new object();
    private static string _messages = "{\n  \"status\": \"ok\",\n  \"messages\": {\n  }\n}";
    
    public static string Value { 
        get { 
            return _messages; 
        }
        set { 
            lock (_lock) {
                _messages = value;
            }
        }
    }
}
