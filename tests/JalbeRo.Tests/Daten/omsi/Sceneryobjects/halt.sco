[groundobject]
