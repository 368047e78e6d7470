using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MaxMobileDataService
{
  public enum TokenType
  {
    UNKNOWN,
    OPEN_BRACE,
    CLOSE_BRACE,
    OPEN_SQUARE,
    CLOSE_SQUARE,
    COMMA,
    COLON,
    STRING
  }

  public class Token
  {
    public TokenType id;
    public string value;

    public Token(TokenType tid)
    {
      id = tid;
      value = null;
    }

    public Token(TokenType tid, string sValue)
    {
      id = tid;
      value = sValue;
    }
  }

  public class Tokenizer
  {

    /// <summary>
    /// Bare words may contain letters, digits, '.' and '_', so numbers like 1.5 and words like true
    /// arrive as STRING.
    /// </summary>
    private static bool isAlphaNum(char c)
    {
      if ((c >= 'a' && c <= 'z')
        || (c >= 'A' && c <= 'Z')
        || (c >= '0' && c <= '9')
        || c == '.' || c == '_')
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Splits JSON-like text into punctuation and string tokens; quoted and bare words both become
    /// STRING, so their origin is lost.
    /// </summary>
    public static List<Token> Tokenize(string input)
    {
      List<Token> retVal = new List<Token>();
      int len = input.Length;
      int i = 0;
      char c;
      while (i < len)
      {
        c = input[i];
        i++;
        if (isAlphaNum(c))
        {
          StringBuilder tok = new StringBuilder(20);
          tok.Append(c);
          if (i < len)
          {
            bool b = true;
            do
            {
              c = input[i];
              i++;
              if (isAlphaNum(c))
              {
                tok.Append(c);
              }
              else
              {
                b = false;
                // Steps back so the non-word character is read again by the outer loop.
                i--;
              }
            }
            while (b && i < len);
          }
          retVal.Add(new Token(TokenType.STRING, tok.ToString()));
        }
        else
        {
          switch (c)
          {
            case ',':
              retVal.Add(new Token(TokenType.COMMA));
              break;
            // Reads to the closing quote or end of input; an unterminated string still yields a
            // token with what was read.
            case '"':
              StringBuilder tok = new StringBuilder(20);
              if (i < len)
              {
                do
                {
                  c = input[i];
                  i++;
                  if (c == '\\')
                  {
                    // A trailing backslash at end of input is dropped.
                    if (i < len)
                    {
                      char next = input[i];
                      i++;
                      if (next == 'b')
                        tok.Append('\b');
                      else if (next == 'f')
                        tok.Append('\f');
                      else if (next == 'n')
                        tok.Append('\n');
                      else if (next == 'r')
                        tok.Append('\r');
                      else if (next == 't')
                        tok.Append('\t');
                      else
                        tok.Append(next);
                    }
                  }
                  else if (c != '"')
                  {
                    tok.Append(c);
                  }
                }
                while (c != '"' && i < len);
              }
              retVal.Add(new Token(TokenType.STRING, tok.ToString()));
              break;
            case '[':
              retVal.Add(new Token(TokenType.OPEN_SQUARE));
              break;
            case ']':
              retVal.Add(new Token(TokenType.CLOSE_SQUARE));
              break;
            case '{':
              retVal.Add(new Token(TokenType.OPEN_BRACE));
              break;
            case '}':
              retVal.Add(new Token(TokenType.CLOSE_BRACE));
              break;
            case ':':
              retVal.Add(new Token(TokenType.COLON));
              break;
            case ' ':
            case '\n':
            case '\t':
            case '\r':
              break;
            // Unrecognised characters yield an UNKNOWN token rather than failing.
            default:
              retVal.Add(new Token(TokenType.UNKNOWN));
              break;
          }
        }
      }
      return retVal;
    }
  }
}
